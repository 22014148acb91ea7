/*
 * Walks a folder tree with an explicit stack, collecting files whose extension is .png in any
 * letter case, then reads each file's width and height through AlphaProcessor.GetDimensions into
 * TextureInfo entries marked as not analyzed. IO or access errors while listing a directory, and
 * any error while reading a file, become TextureFailure records instead of stopping the scan.
 * Cancellation is checked before each directory, child entry and texture, and throws. Scan does
 * this synchronously without progress, while ScanAsync runs the same work on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OpenBveTextureTools.Core {
    /// <summary>Enumerates PNG textures under a root folder.</summary>
    public static class TextureScanner {
        /// <summary>
        /// A progress report is sent every 32 files read; for example, 70 files give reports at 32,
        /// 64 and a final one at 70.
        /// </summary>
        private const int ProgressInterval = 32;

        /// <summary>Scans PNG textures and reports metadata plus any per-file failures.</summary>
        public static TextureScanResult Scan(string rootFolder)
            => ScanCore(rootFolder, null, CancellationToken.None);

        /// <summary>Asynchronously scans PNG textures and reports metadata plus any per-file failures.</summary>
        public static Task<TextureScanResult> ScanAsync(string rootFolder, IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
            => Task.Run(() => ScanCore(rootFolder, progress, cancellationToken), cancellationToken);
        private static TextureScanResult ScanCore(string rootFolder, IProgress<ScanProgress>? progress, CancellationToken cancellationToken) {
            var textureFiles = new List<string>();
            var failures = new List<TextureFailure>();
            var directories = new Stack<string>();
            // Lets a directory whose file listing and child listing both fail be reported only
            // once; the comparer ignores case only on Windows.
            var reportedDirectories = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            directories.Push(rootFolder);

            while (directories.Count > 0) {
                cancellationToken.ThrowIfCancellationRequested();
                string directory = directories.Pop();
                try { foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)) { cancellationToken.ThrowIfCancellationRequested(); if (string.Equals(Path.GetExtension(file), ".png", StringComparison.OrdinalIgnoreCase)) textureFiles.Add(file); } }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { AddDirectoryFailure(directory, exception, failures, reportedDirectories); }
                // Children are pushed and popped last-in first-out, so the tree is walked
                // depth-first. A failed file listing does not stop this child listing from
                // running.
                try { foreach (string child in Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly)) { cancellationToken.ThrowIfCancellationRequested(); directories.Push(child); } }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { AddDirectoryFailure(directory, exception, failures, reportedDirectories); }
            }

            var textures = new List<TextureInfo>();
            int processed = 0;
            foreach (var file in textureFiles) {
                cancellationToken.ThrowIfCancellationRequested();
                // A file directly in the root gives ".", which the next line turns into an empty
                // folder.
                string folder = Path.GetRelativePath(rootFolder, Path.GetDirectoryName(file)!);
                folder = folder == "." ? "" : folder;
                try {
                    var (w, h) = AlphaProcessor.GetDimensions(file);
                    // An InvalidAlphaPixels value of -1 is what TextureInfo shows as "Not
                    // analyzed".
                    textures.Add(new() { FileName = Path.GetFileName(file), Folder = folder, FullPath = file, Width = w, Height = h, InvalidAlphaPixels = -1 });
                }
                catch (Exception exception) { failures.Add(new(CreateIdentifier(file, folder), exception)); }
                processed++;
                if (processed % ProgressInterval == 0) progress?.Report(new(processed));
            }
            // Reports any leftover count that is not a multiple of 32. An empty scan still reports
            // 0 once, and an exact multiple is not reported twice.
            if (processed == 0 || processed % ProgressInterval != 0) progress?.Report(new(processed));
            return new(textures, failures);
        }

        /// <summary>Creates an identifier from the relative folder and file name, or the full path when no folder is given.</summary>
        public static string CreateIdentifier(string fullPath, string? folder)
            => folder == null ? fullPath : Path.Combine(folder, Path.GetFileName(fullPath));
        /// <summary>
        /// HashSet.Add returns false for a directory that is already recorded, so no second failure
        /// is added.
        /// </summary>
        private static void AddDirectoryFailure(string directory, Exception exception, List<TextureFailure> failures, HashSet<string> reportedDirectories) {
            if (reportedDirectories.Add(directory)) failures.Add(new("Directory '" + directory + "'", exception));
        }
    }
}
