/*
 * Formats one-line diagnostic records of where a marker's icon and title were placed, and writes
 * them through Logs when enabled. Callers build a MarkerPlacementSample and pass it to Report.
 * Report drops the sample when logging is disabled, asks the shared MarkerPlacementLogBudget
 * whether to log it, and only then formats it. Configure switches logging and resets the budget.
 * The enabled flag and the budget are the only shared state.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Immutable marker geometry facts for one admitted refresh.
    /// Distances and axis values are in Unity world units.
    /// </summary>
    internal readonly struct MarkerPlacementSample
    {
        /// <summary>
        /// Values are stored as given. Non-finite numbers, a negative DrawMode and empty strings
        /// are all accepted, and Format renders them as placeholders.
        /// </summary>
        public MarkerPlacementSample(
            int markerId,
            string markerType,
            string markerName,
            bool hasTracking,
            bool hasCamera,
            float distance,
            float holderLocalScale,
            float nearFieldFactor,
            float contentScale,
            int drawMode,
            IconAnchorKind anchorKind,
            float anchorLocalY,
            float anchorWorldY,
            Vector3 iconWorld,
            Vector3 titleOffset)
        {
            MarkerId = markerId;
            MarkerType = markerType;
            MarkerName = markerName;
            HasTracking = hasTracking;
            HasCamera = hasCamera;
            Distance = distance;
            HolderLocalScale = holderLocalScale;
            NearFieldFactor = nearFieldFactor;
            ContentScale = contentScale;
            DrawMode = drawMode;
            AnchorKind = anchorKind;
            AnchorLocalY = anchorLocalY;
            AnchorWorldY = anchorWorldY;
            IconWorld = iconWorld;
            TitleOffset = titleOffset;
        }

        public int MarkerId { get; }
        public string MarkerType { get; }
        public string MarkerName { get; }
        public bool HasTracking { get; }
        public bool HasCamera { get; }
        public float Distance { get; }
        public float HolderLocalScale { get; }
        public float NearFieldFactor { get; }
        public float ContentScale { get; }
        public int DrawMode { get; }
        public IconAnchorKind AnchorKind { get; }
        public float AnchorLocalY { get; }
        public float AnchorWorldY { get; }
        public Vector3 IconWorld { get; }
        public Vector3 TitleOffset { get; }
    }

    /// <summary>
    /// Budgeted diagnostic log for native anchor geometry.
    /// <see cref="Configure"/> resets the log budget; <see cref="Report"/> only
    /// formats the supplied sample.
    /// </summary>
    internal static class MarkerPlacementDiagnostics
    {
        internal const string Prefix = "[DIAG] marker placement:";

        /// <summary>
        /// Volatile so that Report, which reads the flag without taking the lock, sees a change
        /// made by Configure on another thread.
        /// </summary>
        private static volatile bool s_enabled;
        private static readonly MarkerPlacementLogBudget s_budget =
            new MarkerPlacementLogBudget();

        /// <summary>
        /// LinesWritten reads the budget without taking the lock, so it is a snapshot that may
        /// change during concurrent reporting.
        /// </summary>
        internal static bool Enabled => s_enabled;
        internal static int LinesWritten => s_budget.LinesWritten;

        internal static void Configure(bool enabled)
        {
            // The reset happens on every call, whether enabling or disabling, so re-enabling
            // starts from an empty budget.
            lock (s_budget) s_budget.Reset();
            s_enabled = enabled;
        }

        internal static void Report(in MarkerPlacementSample sample)
        {
            if (!s_enabled)
                return;
            // Any exception from the budget check, formatting or logging is swallowed, so
            // diagnostics cannot interrupt the caller.
            try
            {
                // The budget is consulted only while logging is enabled. It decides from the
                // marker id, icon world position and holder scale whether this sample gets a line.
                // The budget is locked, as Configure may reset it from another thread.
                lock (s_budget)
                {
                    if (!s_budget.ShouldLog(
                        true,
                        sample.MarkerId,
                        sample.IconWorld.x,
                        sample.IconWorld.y,
                        sample.IconWorld.z,
                        sample.HolderLocalScale))
                        return;
                }
                // Formatting and logging run after the lock is released, so the lock is held only
                // for the budget decision.
                Logs.LogInfo(Format(in sample));
            }
            catch (Exception)
            {
            }
        }

        private static string Format(in MarkerPlacementSample sample)
        {
            // The initial capacity is an estimate for a typical line, and the builder grows past
            // it if the names are long.
            var text = new StringBuilder(Prefix.Length + 224);
            text.Append(Prefix)
                .Append(" id=").Append(sample.MarkerId)
                .Append(" type=").Append(string.IsNullOrEmpty(sample.MarkerType)
                    ? "unknown" : sample.MarkerType)
                .Append(" name=").Append(string.IsNullOrEmpty(sample.MarkerName)
                    ? "<none>" : sample.MarkerName)
                .Append(" tracking=").Append(sample.HasTracking ? "ok" : "null")
                .Append(" camera=").Append(sample.HasCamera ? "ok" : "none")
                .Append(" distance=").Append(Number(sample.Distance))
                .Append(" holderLocalScale=").Append(Number(sample.HolderLocalScale))
                .Append(" nearField=").Append(Number(sample.NearFieldFactor))
                .Append(" content=").Append(float.IsFinite(sample.ContentScale)
                    ? Number(sample.ContentScale) : "native")
                .Append(" drawMode=").Append(sample.DrawMode < 0
                    ? "none" : IconAnchorPolicy.DescribeDrawMode(sample.DrawMode))
                .Append(" anchor=")
                .Append(IconAnchorPolicy.DescribeAnchor(sample.AnchorKind))
                .Append(" anchorLocalY=").Append(Number(sample.AnchorLocalY))
                .Append(" anchorWorldY=").Append(Number(sample.AnchorWorldY))
                .Append(" iconWorld=(")
                .Append(Number(sample.IconWorld.x)).Append(',')
                .Append(Number(sample.IconWorld.y)).Append(',')
                .Append(Number(sample.IconWorld.z)).Append(')')
                .Append(" titleOffset=(")
                .Append(Number(sample.TitleOffset.x)).Append(',')
                .Append(Number(sample.TitleOffset.y)).Append(',')
                .Append(Number(sample.TitleOffset.z)).Append(')');
            return text.ToString();
        }

        private static string Number(float value)
        {
            // Invariant culture keeps '.' as the decimal mark, so the commas inside the vector
            // tuples stay unambiguous. At most four decimals are printed, so 1.23456 becomes
            // 1.2346 and 2 becomes 2, while NaN or infinity becomes n/a.
            return float.IsFinite(value)
                ? value.ToString("0.####", CultureInfo.InvariantCulture)
                : "n/a";
        }
    }
}
