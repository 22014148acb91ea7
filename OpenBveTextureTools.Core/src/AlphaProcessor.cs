using SkiaSharp;
using System;
using System.IO;

namespace OpenBveTextureTools.Core {
    /// <summary>A processor that corrects alpha channel issues for PNG textures used in OpenBVE.</summary>
    public static class AlphaProcessor {
        /// <summary>The alpha channel threshold which is used to correct invalid alpha values in images.</summary>
        public const byte FixThreshold = 16;

        /// <summary>Gets the dimensions of an image file.</summary>
        public static (int Width, int Height) GetDimensions(string fileName) {
            // Only the header is read here, so the size is known without decoding any pixels.
            using var codec = SKCodec.Create(fileName) ?? throw new InvalidDataException("The image could not be decoded.");
            return (codec.Info.Width, codec.Info.Height);
        }

        /// <summary>Counts how many pixels do not have a fully transparent or fully opaque alpha value.</summary>
        public static int CountInvalidAlphaPixels(string fileName) {
            using var image = Decode(fileName);
            int invalidPixels = 0;
            for (int y = 0; y < image.Height; y++) {
                for (int x = 0; x < image.Width; x++) {
                    byte alpha = image.GetPixel(x, y).Alpha;
                    // Both fully clear and fully solid count as valid, so a value of 1 or 254
                    // counts as invalid.
                    if (alpha != 0 && alpha != 255) invalidPixels++;
                }
            }
            return invalidPixels;
        }

        /// <summary>Corrects invalid alpha values and saves a new PNG image.</summary>
        public static string Fix(string fileName, byte threshold = FixThreshold) {
            return Fix(fileName, threshold, (image, stream) => {
                if (!image.Encode(stream, SKEncodedImageFormat.Png, 100)) throw new IOException("The corrected PNG could not be encoded.");
            });
        }

        /// <summary>Corrects invalid alpha values and saves a caller-supplied PNG image.</summary>
        internal static string Fix(string fileName, byte threshold, Action<SKBitmap, Stream> writePng) {
            using var image = Decode(fileName);
            // The alpha byte is written in place: SetPixel goes through premultiplied colour and
            // would clear the colour of every pixel whose alpha becomes 0.
            var pixels = image.GetPixelSpan();

            for (int y = 0; y < image.Height; y++) {
                for (int x = 0; x < image.Width; x++) {
                    int alphaOffset = y * image.RowBytes + x * 4 + 3;
                    // Every pixel is rewritten, not only invalid ones. With the default threshold
                    // of 16, alpha 15 becomes 0 and alpha 16 becomes 255; a threshold of 0 makes
                    // every pixel solid.
                    pixels[alphaOffset] = pixels[alphaOffset] < threshold ? (byte)0 : (byte)255;
                }
            }

            string? folder = Path.GetDirectoryName(fileName);
            string originalName = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            // Fixing "tree_fixed.png" again yields "tree_fixed.png" or "tree_fixed_2.png" rather
            // than "tree_fixed_fixed.png".
            string baseName = RemoveFixedSuffix(originalName);

            // The temporary file sits in the same folder as the target so the later move stays a
            // rename on one volume. CreateNew with a random name never overwrites an existing
            // file.
            string temporaryFileName = Path.Combine(folder ?? "", $".openbve-texture-tools-{Guid.NewGuid():N}.tmp");
            try {
                using (var output = new FileStream(temporaryFileName, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    81920, FileOptions.SequentialScan)) {
                    writePng(image, output);
                    // The data is flushed to disk before the rename, so a file with the final name
                    // is always complete.
                    output.Flush(true);
                }

                // Names are tried as "_fixed", then "_fixed_2", "_fixed_3" and so on; counter 1
                // has no number.
                for (int counter = 1; ; counter++) {
                    string suffix = counter == 1 ? "" : $"_{counter}";
                    string fixedFileName = Path.Combine(folder ?? "", $"{baseName}_fixed{suffix}{extension}");

                    try {
                        // With overwrite off, an existing corrected copy is never replaced. A
                        // clash is retried only while both files still exist; any other IO failure
                        // propagates.
                        File.Move(temporaryFileName, fixedFileName, overwrite: false);
                        return fixedFileName;
                    }
                    catch (IOException) when (File.Exists(fixedFileName) && File.Exists(temporaryFileName)) {
                        // The output name is already taken; try the next counter.
                    }
                }
            }
            finally {
                // After a successful move the temporary name no longer exists, so this only
                // removes leftovers from a failed write or move.
                File.Delete(temporaryFileName);
            }
        }

        /// <summary>Loads an image and converts it to tightly packed BGRA 8-bit pixels.</summary>
        private static SKBitmap Decode(string fileName) {
            using var input = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var codec = SKCodec.Create(input) ?? throw new InvalidDataException("The image could not be decoded.");

            // Unpremultiplied BGRA keeps each colour channel independent of alpha, so changing
            // alpha leaves the colour values as decoded.
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            var image = new SKBitmap(info);
            var result = codec.GetPixels(info, image.GetPixels());
            // A truncated file is still accepted; whatever the codec could not fill stays in the
            // bitmap as it was allocated.
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput) {
                image.Dispose();
                throw new InvalidDataException($"The image could not be decoded ({result}).");
            }
            return image;
        }

        /// <summary>Removes a trailing "_fixed" or "_fixed_N" suffix from a texture name.</summary>
        private static string RemoveFixedSuffix(string name) {
            int suffix = name.LastIndexOf("_fixed", StringComparison.Ordinal);
            if (suffix < 0) return name;
            string counter = name[(suffix + "_fixed".Length)..];
            if (counter.Length == 0) return name[..suffix];
            // Only "_fixed" followed by nothing or by "_" and an integer is stripped. "a_fixedup"
            // stays unchanged.
            return counter[0] == '_' && int.TryParse(counter[1..], out _) ? name[..suffix] : name;
        }
    }
}
