/*
 * Loads a folder of PNG icons as Unity sprites, keyed by file name, and tracks every sprite and
 * texture it creates so that a reload can destroy them. Init resolves which group directory to use
 * under the plugin's Assets/icons folder and releases the previous set. It then has LoadGroup walk
 * the directory index, and TryCreateSprite decodes each file, scales it by its measured visible
 * content and records a bottom anchor for each sprite. If placed markers still hold sprites when a
 * reload starts, the old sprites and textures stay alive and only the name lookup is cleared.
 */
using BepInEx;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Handlers.Markers;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Solrelix.ItemMarker.Managers
{
    public static class IconManager
    {
        /// <summary>
        /// Case-insensitive name lookup. LoadGroup stores each sprite twice, under the file stem
        /// and under the stem plus IconSourceIndex.Extension, so a query with or without the
        /// extension finds it.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _customItemIconSprites = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every sprite created so far, kept apart from the lookup so that ReleaseIcons can still
        /// destroy them after the lookup has been cleared.
        /// </summary>
        private static readonly List<Sprite> _spriteInstances = new();

        /// <summary>
        /// One anchor per created sprite. It also serves as the membership test for
        /// IsCustomIconSprite, and it is cleared only when the sprites are actually destroyed.
        /// </summary>
        private static readonly Dictionary<Sprite, IconBottomAnchorResult> _spriteAnchors = new();

        /// <summary>Marker instance IDs whose last displayed sprite cannot be retained/migrated before an icon reload.</summary>
        internal static readonly List<int> RetainedReleaseMarkerInstanceIds = new();

        /// <summary>
        /// Textures behind the tracked sprites. They are destroyed after the sprites in
        /// ReleaseIcons.
        /// </summary>
        private static readonly List<Texture2D> _textureInstances = new();

        public static bool TryGetCustomIcon(string fileName, out Sprite sprite)
        {
            sprite = null;
            // A name that NormalizeKey turns into null is a miss rather than an exception.
            var key = IconSourceIndex.NormalizeKey(fileName);
            if (key == null) return false;
            // Unity's overloaded null comparison also rejects an entry whose sprite has already
            // been destroyed.
            return _customItemIconSprites.TryGetValue(key, out sprite)
                && sprite != null;
        }

        /// <summary>The loaded icon group, or null when none is loaded.</summary>
        public static string CurrentGroup => _currentGroup;
        private static string _currentGroup;

        /// <summary>The value the user configured, or null when unset.</summary>
        internal static string RequestedGroup => _requestedGroup;
        private static string _requestedGroup;

        /// <summary>True when a group value was configured.</summary>
        internal static bool RequestedGroupConfigured => _requestedGroupConfigured;
        private static bool _requestedGroupConfigured;

        /// <summary>True when <paramref name="sprite"/> was created from an icon group image.</summary>
        internal static bool IsCustomIconSprite(Sprite sprite)
            => sprite != null && _spriteAnchors.ContainsKey(sprite);

        /// <summary>Returns the fixed marker bottom anchor calculated during icon preparation.</summary>
        internal static bool TryGetBottomAnchor(Sprite sprite, out IconBottomAnchorResult anchor)
        {
            anchor = default;
            return sprite != null && _spriteAnchors.TryGetValue(sprite, out anchor);
        }

        internal static void Init(string configuredGroup)
        {
            // When the assembly location has no directory, the empty string makes this the
            // relative path Assets/icons.
            var root = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty, "Assets", "icons");
            if (!Directory.Exists(root))
                Directory.CreateDirectory(root);

            var resolution = IconGroupSelection.Resolve(root, configuredGroup);
            if (!string.IsNullOrEmpty(resolution.Diagnostic))
                Logs.LogWarning(resolution.Diagnostic);

            // Reloading must not let an unreleased marker GameObject keep a stale sprite reference.
            ReleaseIcons();
            // The requested value is recorded even when no group resolves, and the flag separates
            // an explicit null configuration from a configured value.
            _requestedGroup = configuredGroup;
            _requestedGroupConfigured = configuredGroup != null;
            if (resolution.Available)
            {
                _currentGroup = resolution.GroupName;
                LoadGroup(resolution.DirectoryPath, resolution.GroupName);
            }
            else
            {
                _currentGroup = null;
                Logs.LogWarning($"No icon group could be loaded from '{root}'; every marker keeps the game marker icon.");
            }
        }

        /// <summary>
        /// Only files that both resolve to a path and decode into a sprite are counted, so the log
        /// line can show, for example, 12/14 when two files fail.
        /// </summary>
        private static void LoadGroup(string directoryPath, string groupName)
        {
            var index = IconSourceIndex.ForDirectory(directoryPath);
            int loaded = 0;
            foreach (var file in index.Files)
            {
                if (index.TryResolve(file, out var path)
                    && TryCreateSprite(path, groupName, out var sprite))
                {
                    // A file named only ".png" yields an empty stem and is left out of the lookup.
                    var key = Path.GetFileNameWithoutExtension(file);
                    if (!string.IsNullOrEmpty(key))
                    {
                        _customItemIconSprites[key] = sprite;
                        _customItemIconSprites[key + IconSourceIndex.Extension] = sprite;
                        loaded++;
                    }
                }
            }
            Logs.LogInfo($"Icon group '{groupName}': loaded {loaded}/{index.Count} icons from {directoryPath}");
        }

        private static bool TryCreateSprite(string path, string groupLabel, out Sprite sprite)
        {
            sprite = null;
            var fileFullName = Path.GetFileName(path);
            var fileKey = Path.GetFileNameWithoutExtension(path);
            Texture2D texture = null;
            try
            {
                var bytes = File.ReadAllBytes(path);
                // The header is checked before any Texture2D exists, so an unreadable file costs
                // no Unity object.
                if (!PngProbe.TryReadSize(bytes, out int declaredWidth, out int declaredHeight))
                {
                    Logs.LogWarning($"Icon group '{groupLabel}' contains an unreadable PNG: {fileFullName}");
                    return false;
                }
                // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                // decoded image.
                texture = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    Logs.LogWarning($"Icon group '{groupLabel}' contains an unreadable PNG: {fileFullName}");
                    DestroyTexture(texture);
                    return false;
                }

                texture.name = fileKey;
                // These flags keep the texture out of scene saves and out of unused-asset
                // unloading, so it lives until DestroyTexture is called.
                texture.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;

                // The scale is derived from the visible pixels rather than the canvas, and
                // pixels-per-unit is then computed from the canvas size and that scale. A size
                // that yields no usable value discards the icon.
                var contentScaleOutcome = ContentScaleFor(groupLabel, fileFullName, bytes, texture.width, texture.height);
                var contentScale = contentScaleOutcome.ContentScale;
                if (!IconSpriteGeometry.TryGetPixelsPerUnit(
                    texture.width,
                    texture.height,
                    contentScale,
                    out var pixelsPerUnit))
                {
                    Logs.LogWarning($"Icon group '{groupLabel}' contains an icon with an unusable canvas size ({texture.width}x{texture.height}): {fileFullName}");
                    DestroyTexture(texture);
                    return false;
                }

                // The sprite covers the whole texture with a centred pivot.
                sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    pixelsPerUnit);
                sprite.name = fileKey;
                sprite.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
                // The anchor is stored whatever TryGetAnchor returns, so every created sprite gets
                // an entry in _spriteAnchors and counts as a custom icon.
                IconBottomAnchor.TryGetAnchor(
                    texture.width,
                    texture.height,
                    contentScaleOutcome.Bounds,
                    contentScale,
                    out var bottomAnchor);
                _spriteAnchors[sprite] = bottomAnchor;
                // Tracking happens only on success. Every failure path above destroys the texture
                // it created instead.
                _textureInstances.Add(texture);
                _spriteInstances.Add(sprite);
                return true;
            }
            catch (Exception ex)
            {
                Logs.LogWarning($"Failed to load icon '{Path.GetFileName(path)}' from group '{groupLabel}': {ex.Message}");
                // The sprite may already exist if a step after Sprite.Create threw, so both
                // objects are destroyed here.
                DestroySprite(sprite);
                DestroyTexture(texture);
                sprite = null;
                return false;
            }
        }

        /// <summary>
        /// Geometry scale for one extracted-texture icon, with an operator diagnostic for anything
        /// other than a clean measurement. Every outcome keeps the icon: the canvas normalisation is the
        /// answer for PNGs whose content cannot be measured.
        /// </summary>
        private static IconContentScaleOutcome ContentScaleFor(
            string groupLabel, string fileFullName, byte[] bytes, int width, int height)
        {
            IconContentScaleOutcome outcome;
            try
            {
                // An exception thrown while measuring becomes a MeasurementFailed outcome with
                // scale 1 and default bounds, so the icon is still loaded at canvas size.
                outcome = IconContentNormalization.ResolveContentScale(
                    width,
                    height,
                    bytes,
                    IconAlphaContentProbe.MeasureVisibleBounds);
            }
            catch (Exception ex)
            {
                Logs.LogWarning($"Icon group '{groupLabel}' could not measure the visible content of an icon ({ex.GetType().FullName}); it keeps the canvas normalisation: {fileFullName}");
                return new IconContentScaleOutcome(
                    1f,
                    IconContentScaleResolution.MeasurementFailed,
                    ex.GetType().FullName,
                    default);
            }

            // The switch only logs. The outcome is returned unchanged in every case, including
            // resolutions the switch does not name.
            switch (outcome.Resolution)
            {
                case IconContentScaleResolution.NoVisiblePixels:
                    Logs.LogWarning($"Icon group '{groupLabel}' contains a fully transparent PNG ({width}x{height}); it keeps the canvas normalisation: {fileFullName}");
                    break;
                case IconContentScaleResolution.Unsupported:
                    Logs.LogWarning($"Icon group '{groupLabel}' contains a PNG whose visible content cannot be measured (bit depth / colour type / tRNS / interlacing); it keeps the canvas normalisation: {fileFullName}");
                    break;
                case IconContentScaleResolution.Damaged:
                    Logs.LogWarning($"Icon group '{groupLabel}' contains a PNG whose visible content could not be decoded; it keeps the canvas normalisation: {fileFullName}");
                    break;
                case IconContentScaleResolution.MeasurementFailed:
                    Logs.LogWarning($"Icon group '{groupLabel}' could not measure the visible content of an icon ({outcome.FailureType}); it keeps the canvas normalisation: {fileFullName}");
                    break;
                case IconContentScaleResolution.Measured:
                    break;
                default:
                    Logs.LogWarning($"Icon group '{groupLabel}' contains a PNG whose visible content does not describe its {width}x{height} canvas; it keeps the canvas normalisation: {fileFullName}");
                    break;
            }

            return outcome;
        }

        private static void ReleaseIcons()
        {
            // Markers release their custom icons before these textures and sprites are destroyed.
            ItemInLevel_Marker.ReleaseCustomIcons();
            // The list is rebuilt on every release and stays empty after a release that destroys
            // everything.
            RetainedReleaseMarkerInstanceIds.Clear();
            // A single marker that could not be detached keeps the whole previous group alive.
            if (ItemInLevel_Marker.UnreleasedIconMarkerInstanceIds.Count > 0)
            {
                RetainedReleaseMarkerInstanceIds.AddRange(ItemInLevel_Marker.UnreleasedIconMarkerInstanceIds);

                // Remove the lookup path now; the sprites and textures stay alive while placed markers
                // may still reference them.
                _customItemIconSprites.Clear();

                Logs.LogWarning(
                    $"Icon group '{_currentGroup}' is kept loaded: " +
                    $"{RetainedReleaseMarkerInstanceIds.Count} placed marker(s) could not be detached from " +
                    $"its {_spriteInstances.Count} sprites and {_textureInstances.Count} textures " +
                    $"(marker instance IDs: {string.Join(", ", RetainedReleaseMarkerInstanceIds)}).");
                // Returning here leaves _spriteInstances, _textureInstances and _spriteAnchors
                // filled. The next LoadGroup appends to them, and a later release with no
                // unreleased markers destroys old and new objects together.
                return;
            }

            foreach (var sprite in _spriteInstances)
                DestroySprite(sprite);
            // Anchors are cleared together with the sprites so that IsCustomIconSprite stops
            // matching destroyed sprites.
            _spriteAnchors.Clear();
            _spriteInstances.Clear();

            foreach (var texture in _textureInstances)
                DestroyTexture(texture);
            _textureInstances.Clear();

            _customItemIconSprites.Clear();
        }

        private static void DestroySprite(Sprite sprite)
        {
            // The Unity null check also skips an object that has already been destroyed.
            if (sprite == null)
                return;
            try
            {
                // Errors are only logged at debug level, so one failing sprite does not stop the
                // release loop from destroying the rest.
                UnityEngine.Object.Destroy(sprite);
            }
            catch (Exception ex)
            {
                Logs.LogDebug($"Could not destroy icon sprite '{sprite.name}': {ex.Message}");
            }
        }

        private static void DestroyTexture(Texture2D texture)
        {
            if (texture == null)
                return;
            try
            {
                // As with sprites, a failed destroy is logged and the release loop carries on.
                UnityEngine.Object.Destroy(texture);
            }
            catch (Exception ex)
            {
                Logs.LogDebug($"Could not destroy icon texture '{texture.name}': {ex.Message}");
            }
        }
    }
}
