/*
 * Tests the texture-tool core: scanning a folder tree for PNG textures, counting and fixing
 * partial-alpha pixels, and the status a texture reports. Each test writes its own PNGs into a
 * fresh temporary directory, which Dispose deletes recursively. WritePng builds unpremultiplied
 * BGRA images from a row-major pixel list, and ReadPixels decodes output back in that same format
 * so colours compare exactly. ProgressLog records every reported progress count and can run a
 * callback on each report, which is how the cancellation test stops a scan partway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenBveTextureTools.Core;
using SkiaSharp;
using Xunit;

namespace OpenBveTextureTools.Tests {
    public sealed class CoreTests : IDisposable {
        /// <summary>
        /// xUnit constructs a new instance per test, so every test gets its own empty directory and
        /// no files leak between tests.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("texture-tools-").FullName;

        public void Dispose() => Directory.Delete(_root, true);

        [Fact]
        public async Task ScanListsPngTexturesAndReportsUnreadableOnes() {
            // The expected scan result lists only the two real PNGs; "B.PNG" shows the extension
            // match ignores case, the text file is skipped, and the fake PNG becomes a failure.
            WritePng(Path.Combine(_root, "a.png"), 2, 3);
            Directory.CreateDirectory(Path.Combine(_root, "sub"));
            WritePng(Path.Combine(_root, "sub", "B.PNG"), 4, 1);
            File.WriteAllText(Path.Combine(_root, "notes.txt"), "not a texture");
            File.WriteAllText(Path.Combine(_root, "sub", "broken.png"), "not an image");

            var result = await TextureScanner.ScanAsync(_root);

            // Ordinal order puts "B.PNG" before "a.png" because uppercase letters sort first,
            // making the expected sequence deterministic; Folder is relative to the root and empty
            // at top level.
            var textures = result.Textures.OrderBy(t => t.FileName, StringComparer.Ordinal)
                .Select(t => (t.FileName, t.Folder, t.FullPath, t.Width, t.Height));
            Assert.Equal(new[] {
                ("B.PNG", "sub", Path.Combine(_root, "sub", "B.PNG"), 4, 1),
                ("a.png", "", Path.Combine(_root, "a.png"), 2, 3)
            }, textures);
            var failure = Assert.Single(result.Failures);
            // The failure message must begin with the root-relative path followed by ": ".
            Assert.StartsWith(Path.Combine("sub", "broken.png") + ": ", failure.Message);
        }

        [Fact]
        public async Task ScanReportsProgressEvery32TexturesAndStopsWhenCancelled() {
            var empty = new ProgressLog();
            await TextureScanner.ScanAsync(_root, empty);
            // An empty folder still produces exactly one report, of zero.
            Assert.Equal(new[] { 0 }, empty.Values);

            WritePng(Path.Combine(_root, "0.png"), 1, 1);
            for (int i = 1; i < 70; i++) File.Copy(Path.Combine(_root, "0.png"), Path.Combine(_root, $"{i}.png"));
            var full = new ProgressLog();
            Assert.Equal(70, (await TextureScanner.ScanAsync(_root, full)).Textures.Count);
            // For 70 textures, progress comes at each multiple of 32 and once more at the end: 32,
            // 64, 70.
            Assert.Equal(new[] { 32, 64, 70 }, full.Values);

            using var cancellation = new CancellationTokenSource();
            // Cancelling inside the first report means the scan throws before any later report, so
            // only 32 is logged.
            var cancelled = new ProgressLog(cancellation.Cancel);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TextureScanner.ScanAsync(_root, cancelled, cancellation.Token));
            Assert.Equal(new[] { 32 }, cancelled.Values);
        }

        [Fact]
        public void AnalyzeCountsOnlyPartialAlpha() {
            string file = Path.Combine(_root, "a.png");
            // Alpha 0 and 255 are valid; 1 and 254 are partial, giving a count of 2.
            WritePng(file, 4, 1, new SKColor(1, 2, 3, 0), new SKColor(1, 2, 3, 1), new SKColor(1, 2, 3, 254), new SKColor(1, 2, 3, 255));

            Assert.Equal(2, AlphaProcessor.CountInvalidAlphaPixels(file));
        }

        [Fact]
        public void FixWritesCorrectedCopyBesideOriginal() {
            string file = Path.Combine(_root, "tree.png");
            // Under the default threshold, alpha 15 must become 0 and alpha 16 must become 255,
            // while colour channels stay unchanged.
            WritePng(file, 2, 1, new SKColor(10, 20, 30, 15), new SKColor(40, 50, 60, 16));
            byte[] original = File.ReadAllBytes(file);

            string fixedFile = AlphaProcessor.Fix(file);

            Assert.Equal(Path.Combine(_root, "tree_fixed.png"), fixedFile);
            Assert.Equal(new[] { new SKColor(10, 20, 30, 0), new SKColor(40, 50, 60, 255) }, ReadPixels(fixedFile));
            // The source file's bytes must be untouched; Fix only writes a new file.
            Assert.Equal(original, File.ReadAllBytes(file));
            Assert.Equal(0, AlphaProcessor.CountInvalidAlphaPixels(fixedFile));
        }

        [Fact]
        public void FixNamesNeverOverwriteAndDoNotStackSuffixes() {
            string first = Path.Combine(_root, "a.png");
            WritePng(first, 1, 1, new SKColor(1, 2, 3, 10));
            Assert.Equal(Path.Combine(_root, "a_fixed.png"), AlphaProcessor.Fix(first));
            byte[] firstCopy = File.ReadAllBytes(Path.Combine(_root, "a_fixed.png"));
            // With a_fixed.png already present, the next name is a_fixed_2.png, and the earlier
            // copy keeps its bytes.
            Assert.Equal(Path.Combine(_root, "a_fixed_2.png"), AlphaProcessor.Fix(first, 0));
            Assert.Equal(firstCopy, File.ReadAllBytes(Path.Combine(_root, "a_fixed.png")));

            string fixedOnly = Path.Combine(_root, "b_fixed.png");
            WritePng(fixedOnly, 1, 1);
            // A name already ending in "_fixed" gets a number rather than a second "_fixed".
            Assert.Equal(Path.Combine(_root, "b_fixed_2.png"), AlphaProcessor.Fix(fixedOnly));

            string lookalike = Path.Combine(_root, "c_fixedup.png");
            WritePng(lookalike, 1, 1);
            // Only the exact "_fixed" suffix counts; "_fixedup" is treated as an ordinary name.
            Assert.Equal(Path.Combine(_root, "c_fixedup_fixed.png"), AlphaProcessor.Fix(lookalike));
        }

        [Fact]
        public void FailedFixWriteReachesCallerAndLeavesNoFile() {
            string file = Path.Combine(_root, "a.png");
            WritePng(file, 1, 1, new SKColor(1, 2, 3, 100));

            // The writer emits one byte and then throws, so the test checks that the exception
            // propagates and no partial output file remains.
            var error = Assert.Throws<IOException>(() => AlphaProcessor.Fix(file, AlphaProcessor.FixThreshold, (image, stream) => {
                stream.WriteByte(0);
                throw new IOException("disk full");
            }));

            Assert.Equal("disk full", error.Message);
            Assert.Equal(new[] { file }, Directory.GetFiles(_root));
        }

        [Fact]
        public void StatusOrdersInvalidProcessedNotAnalyzedThenClean() {
            var textures = new[] {
                new TextureInfo { InvalidAlphaPixels = 0 },
                new TextureInfo(),
                new TextureInfo { IsProcessed = true },
                new TextureInfo { InvalidAlphaPixels = 5 }
            };

            // Expected sort order is invalid 0, processed 1, not analyzed 2, clean 3; a default
            // TextureInfo counts as not analyzed.
            Assert.Equal(new[] { 3, 2, 1, 0 }, textures.Select(t => t.StatusSortOrder));
            Assert.Equal(new[] { "✔ No invalid pixels found", "? Not analyzed", "🔧 Processed", "❌ 5 invalid alpha pixels" },
                textures.Select(t => t.Status));
        }

        [Fact]
        public void InvalidAlphaPixelsNotifiesStatusOnlyOnChange() {
            var texture = new TextureInfo();
            var changed = new List<string?>();
            texture.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            texture.InvalidAlphaPixels = 3;
            // Assigning the same value again must raise nothing, so only the first assignment's
            // three notifications are expected.
            texture.InvalidAlphaPixels = 3;

            Assert.Equal(new[] { nameof(TextureInfo.InvalidAlphaPixels), nameof(TextureInfo.Status), nameof(TextureInfo.StatusSortOrder) }, changed);
        }

        private static void WritePng(string fileName, int width, int height, params SKColor[] pixels) {
            using var image = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            // Erasing to transparent makes any pixel not listed come out with alpha 0; index i
            // goes to column i % width and row i / width, so with width 4, index 2 lands at (2,
            // 0).
            image.Erase(SKColors.Transparent);
            for (int i = 0; i < pixels.Length; i++) image.SetPixel(i % width, i / width, pixels[i]);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(fileName, data.ToArray());
        }

        private static SKColor[] ReadPixels(string fileName) {
            using var codec = SKCodec.Create(fileName);
            using var image = SKBitmap.Decode(codec, codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Unpremul));
            return image.Pixels;
        }

        private sealed class ProgressLog(Action? onReport = null) : IProgress<ScanProgress> {
            public List<int> Values { get; } = new();

            public void Report(ScanProgress value) {
                Values.Add(value.ProcessedTextures);
                onReport?.Invoke();
            }
        }
    }
}
