using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OpenBveTextureTools.Core {
    /// <summary>Stores the metadata and analysis state for one texture.</summary>
    public sealed class TextureInfo : INotifyPropertyChanged {
        private bool _isProcessed;
        /// <summary>
        /// -1 means not yet analysed; 0 or more is a real count. Status and StatusSortOrder rely on
        /// this.
        /// </summary>
        private int _invalidAlphaPixels = -1;

        /// <summary>Gets the file name of the texture.</summary>
        public string FileName { get; init; } = "";

        /// <summary>Gets the relative folder containing the texture.</summary>
        public string Folder { get; init; } = "";

        /// <summary>Gets the full path to the texture on disk.</summary>
        public string FullPath { get; init; } = "";

        /// <summary>Gets or initializes the texture width in pixels.</summary>
        public int Width { get; init; }

        /// <summary>Gets or initializes the texture height in pixels.</summary>
        public int Height { get; init; }

        /// <summary>Gets or sets the number of pixels with invalid alpha values.</summary>
        public int InvalidAlphaPixels {
            get => _invalidAlphaPixels;
            set {
                // Setting the same value raises no events, so repeated updates cause no redundant
                // UI refreshes.
                if (_invalidAlphaPixels == value) return;
                _invalidAlphaPixels = value;
                OnPropertyChanged(nameof(InvalidAlphaPixels));
                // Status and StatusSortOrder are computed from this value, so bindings to them are
                // notified as well.
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(StatusSortOrder));
            }
        }

        /// <summary>Gets or sets whether the texture has been processed.</summary>
        public bool IsProcessed {
            get => _isProcessed;
            set {
                if (_isProcessed == value) return;
                _isProcessed = value;
                OnPropertyChanged(nameof(IsProcessed));
                // Status and StatusSortOrder also depend on this flag.
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(StatusSortOrder));
            }
        }

        /// <summary>Gets the status sort order: invalid first, then processed, not analyzed, and finally valid.</summary>
        public int StatusSortOrder => InvalidAlphaPixels > 0 ? 0 : IsProcessed ? 1 : InvalidAlphaPixels == -1 ? 2 : 3;

        /// <summary>Gets a formatted representation of the texture dimensions.</summary>
        public string Size => Width <= 0 || Height <= 0 ? "" : $"{Width}×{Height}";

        /// <summary>Gets a descriptive status string for the UI.</summary>
        public string Status {
            get {
                // Processed takes precedence over any count, so the label no longer shows the
                // count once processed.
                if (IsProcessed) {
                    return "🔧 Processed";
                }

                if (InvalidAlphaPixels == -1) {
                    return "? Not analyzed";
                }

                if (InvalidAlphaPixels == 0) {
                    return "✔ No invalid pixels found";
                }

                return $"❌ {InvalidAlphaPixels} invalid alpha pixels";
            }
        }

        /// <inheritdoc/>
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
