using System;
using System.Collections.Generic;
using System.IO;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Enumerate-once view over the immediate PNG files in one configured icon
    /// group. The group image is resolved by its filename without rescanning the
    /// directory on every icon lookup.
    /// </summary>
    public sealed class IconSourceIndex
    {
        public const string Extension = ".png";
        /// <summary>
        /// Its Directory is empty, so IsInsideDirectory fails and TryResolve always returns false
        /// on it.
        /// </summary>
        public static IconSourceIndex Empty { get; } = new IconSourceIndex(string.Empty);
        private readonly Dictionary<string, string> _paths =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _files = new List<string>();

        private IconSourceIndex(string directory)
        {
            Directory = directory;
        }

        /// <summary>Absolute directory whose files were sampled.</summary>
        public string Directory { get; }

        /// <summary>Number of immediate *.png files in the sampled directory.</summary>
        public int Count => _files.Count;

        public IReadOnlyList<string> Files => _files;

        /// <summary>
        /// Enumerates the immediate top-level *.png files once. A missing
        /// directory or failed scan gives an empty index.
        /// </summary>
        public static IconSourceIndex ForDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !System.IO.Directory.Exists(directory))
                return Empty;

            string baseDirectory;
            try
            {
                baseDirectory = Path.GetFullPath(directory);
            }
            catch (Exception)
            {
                return Empty;
            }

            var index = new IconSourceIndex(baseDirectory);
            string[] files;
            try
            {
                files = System.IO.Directory.GetFiles(
                    baseDirectory, "*.png", SearchOption.TopDirectoryOnly);
            }
            catch (Exception)
            {
                return Empty;
            }

            // Files are sorted before they are added, so when two files normalize to the same key,
            // the first in case-insensitive order keeps it.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string rawPath in files)
            {
                string fullPath = Path.GetFullPath(rawPath);
                // A file whose full path falls outside the directory is dropped from both the
                // lookup and Files.
                if (!IsInsideDirectory(baseDirectory, fullPath))
                    continue;

                string key = NormalizeKey(Path.GetFileName(rawPath));
                if (key is null)
                    continue;

                index.Add(key, fullPath);
                // Each file is registered under its extensionless name and again with ".png"
                // appended. An existing key is never overwritten.
                index.Add(key + Extension, fullPath);
                // Files holds bare file names in sorted order, one per accepted file.
                index._files.Add(Path.GetFileName(rawPath));
            }
            return index;
        }

        /// <summary>
        /// Normalizes an optional *.png filename without allowing it to contain
        /// a directory. The full filename and extensionless name are both valid.
        /// </summary>
        public static string NormalizeKey(string requestedName)
        {
            string value = requestedName?.Trim();
            if (string.IsNullOrEmpty(value))
                return null;

            value = value.Trim(new[] { '"', '\'' }).Trim();
            if (value.Length == 0)
                return null;
            // Any directory part is dropped whichever separator it uses, so "sub/a.png" becomes
            // "a".
            value = Path.GetFileName(value.Replace(
                '\\',
                Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar));
            if (string.IsNullOrEmpty(value) || value == ".")
                return null;
            // Only one ".png" is removed, case-insensitively. "a.PNG" gives "a" and "a.png.png"
            // gives "a.png". ".png" alone ends up empty and returns null.
            if (value.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                value = value.Substring(0, value.Length - Extension.Length);

            value = value.Trim();
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Resolves only a cached top-level PNG in this directory. It does not
        /// touch the disk and rejects stale paths for a different directory.
        /// </summary>
        public bool TryResolve(string requestedName, out string path)
        {
            path = null;
            string key = NormalizeKey(requestedName);
            if (key is null || !_paths.TryGetValue(key, out string cachedPath))
                return false;
            // The cached path is checked against Directory again before it is returned. Nothing is
            // read from disk.
            if (!IsInsideDirectory(Directory, cachedPath))
                return false;
            path = cachedPath;
            return true;
        }

        /// <summary>
        /// True when the candidate is a descendant of the directory, comparing
        /// full paths only.
        /// </summary>
        public static bool IsInsideDirectory(string directory, string candidatePath)
        {
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(candidatePath))
                return false;

            try
            {
                string rootFullPath = Path.GetFullPath(directory).TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string candidateFullPath = Path.GetFullPath(candidatePath);
                // Same rules as IconGroupSelection.IsInsideRoot: the directory itself is excluded,
                // and a separator must follow the prefix.
                if (candidateFullPath.Length <= rootFullPath.Length)
                    return false;
                if (!candidateFullPath.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase))
                    return false;
                char boundary = candidateFullPath[rootFullPath.Length];
                return boundary == Path.DirectorySeparatorChar
                    || boundary == Path.AltDirectorySeparatorChar;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Add(string key, string path)
        {
            if (key is null)
                return;
            // Deterministic sort runs before this point; first normalized match wins.
            if (!_paths.ContainsKey(key))
                _paths[key] = path;
        }
    }
}
