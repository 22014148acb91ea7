/*
 * Lets the user pick a folder, lists the textures that TextureScanner finds there, and runs
 * AlphaProcessor analysis and fixing on pool threads. List items are changed only on the UI
 * thread, after each Task.Run returns. A new scan first cancels and awaits the running one,
 * through the shared cancellation source and task fields. Hovering a file name for two seconds
 * loads a downscaled preview in the background, and a request counter drops any load that has gone
 * stale. Per-file errors are collected and shown together in one message box after each batch.
 */
using Microsoft.Win32;
using OpenBveTextureTools.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace OpenBveTextureTools;

public partial class MainWindow : System.Windows.Window {
	/// <summary>
	/// Last sorted column tag and its direction, which ColumnHeader_Click uses to decide whether a
	/// click toggles or restarts at ascending.
	/// </summary>
	private string _sortColumn;
	private System.ComponentModel.ListSortDirection _sortDirection;
	private readonly System.Windows.Threading.DispatcherTimer _previewTimer;
	private OpenBveTextureTools.Core.TextureInfo _hoveredTexture;
	private System.Windows.FrameworkElement _previewTarget;
	/// <summary>
	/// CancelPreview bumps this counter, and PreviewTimer_Tick compares it before and after its
	/// await, so a load finishing after the mouse moved on is discarded.
	/// </summary>
	private int _previewRequestId;
	/// <summary>
	/// Set by StartScanAsync and read by CancelActiveScanAsync and the Closing handler; both are
	/// null when no scan is running.
	/// </summary>
	private System.Threading.CancellationTokenSource _scanCancellationSource;
	private System.Threading.Tasks.Task _activeScanTask;
	public MainWindow() {
		this.InitializeComponent();
		// The timer acts as a one-shot delay, because its Tick handler stops it first.
		this._previewTimer = new System.Windows.Threading.DispatcherTimer {
			Interval = System.TimeSpan.FromSeconds(2d)
		};
		this._previewTimer.Tick += this.PreviewTimer_Tick;
		// Closing only requests cancellation and does not wait for the scan to finish.
		this.Closing += delegate {
			this._scanCancellationSource?.Cancel();
		};
	}

	private void FileNameTextBlock_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
		System.Windows.FrameworkElement element = sender as System.Windows.FrameworkElement;
		if (element == null) {
			return;
		}

		OpenBveTextureTools.Core.TextureInfo texture = element.DataContext as OpenBveTextureTools.Core.TextureInfo;
		if (texture == null) {
			return;
		}

		// Resets any pending preview or open popup for another row and invalidates its in-flight
		// load before the new target is stored.
		this.CancelPreview();
		this._hoveredTexture = texture;
		this._previewTarget = element;
		this._previewTimer.Start();
	}

	private void FileNameTextBlock_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
		// Only leaving the element that armed the timer cancels, so a leave event from some other
		// row cannot kill the current preview.
		if (sender != this._previewTarget) {
			return;
		}

		this.CancelPreview();
	}

	private async void PreviewTimer_Tick(object sender, System.EventArgs e) {
		this._previewTimer.Stop();

		OpenBveTextureTools.Core.TextureInfo texture = this._hoveredTexture;
		System.Windows.FrameworkElement target = this._previewTarget;
		int requestId = this._previewRequestId;
		// The hover may have been cancelled while the timer ran, or the pointer may have left
		// without a cancel.
		if (texture == null || target == null || !target.IsMouseOver) {
			return;
		}

		System.Windows.Media.Imaging.BitmapImage image;
		try {
			// Decoding runs off the UI thread; an unreadable file simply shows no preview.
			image = await System.Threading.Tasks.Task.Run(() => MainWindow.LoadPreviewImage(texture.FullPath));
		} catch (System.Exception) {
			return;
		}

		// The state could have changed during the await, so every captured value is checked again
		// before the popup opens.
		if (
			requestId != this._previewRequestId
			|| texture != this._hoveredTexture
			|| target != this._previewTarget
			|| !target.IsMouseOver
		) {
			return;
		}

		this.PreviewImage.Source = image;
		this.PreviewPopup.PlacementTarget = target;
		this.PreviewPopup.IsOpen = true;
	}

	private void CancelPreview() {
		// Bumping the id invalidates any preview load still running.
		this._previewRequestId++;
		this._previewTimer.Stop();
		this._hoveredTexture = null;
		this._previewTarget = null;
		this.PreviewPopup.IsOpen = false;
		this.PreviewPopup.PlacementTarget = null;
		this.PreviewImage.Source = null;
	}

	private static System.Windows.Media.Imaging.BitmapImage LoadPreviewImage(string fileName) {
		// Reads only the header of the first frame to learn its size, without caching the pixels.
		// The decoder reads from this stream, which is closed when the method returns, so the
		// file is not left locked.
		using System.IO.FileStream stream = System.IO.File.OpenRead(fileName);
		System.Windows.Media.Imaging.BitmapFrame first = System.Windows.Media.Imaging.BitmapDecoder.Create(
			stream,
			System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
			System.Windows.Media.Imaging.BitmapCacheOption.None
		).Frames[0];

		System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
		image.BeginInit();
		// OnLoad reads the whole file during EndInit, so the image holds no open stream and can be
		// frozen.
		image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
		image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
		image.UriSource = new System.Uri(fileName);
		// Only the longer side is limited to 300 px, and WPF scales the other side to keep the
		// aspect ratio, with no upscaling: 1024x512 decodes at 300x150, and 200x400 gets
		// DecodePixelHeight 200, its full size.
		if (first.PixelWidth >= first.PixelHeight) {
			image.DecodePixelWidth = System.Math.Min(300, first.PixelWidth);
		} else {
			image.DecodePixelHeight = System.Math.Min(300, first.PixelHeight);
		}
		image.EndInit();
		// Freezing lets this image, built on a pool thread, be assigned on the UI thread.
		image.Freeze();
		return image;
	}

	private async void BrowseButton_Click(object sender, System.Windows.RoutedEventArgs e) {
		OpenFolderDialog dialog = new OpenFolderDialog();
		if (dialog.ShowDialog() == true) {
			this.FolderTextBox.Text = dialog.FolderName;
			await this.StartScanAsync(dialog.FolderName);
		}
	}

	private async System.Threading.Tasks.Task StartScanAsync(string rootFolder) {
		// The previous scan must finish its finally block before the shared fields are replaced.
		await this.CancelActiveScanAsync();

		System.Threading.CancellationTokenSource cancellationSource = new System.Threading.CancellationTokenSource();
		this._scanCancellationSource = cancellationSource;
		System.Threading.Tasks.Task scanTask = this.LoadFilesAsync(rootFolder, cancellationSource.Token);
		this._activeScanTask = scanTask;

		try {
			await scanTask;
		} finally {
			// Clears the fields only if they still belong to this scan, because a newer scan may
			// already have stored its own source.
			if (ReferenceEquals(this._scanCancellationSource, cancellationSource)) {
				this._scanCancellationSource = null;
				this._activeScanTask = null;
			}

			// Disposed only after the scan task has completed, so nothing still observes the
			// token.
			cancellationSource.Dispose();
		}
	}

	private async System.Threading.Tasks.Task LoadFilesAsync(string rootFolder, System.Threading.CancellationToken cancellationToken) {
		this.CancelPreview();
		this.FilesList.Items.Clear();
		this.UpdateStatusBar();

		if (!System.IO.Directory.Exists(rootFolder)) {
			return;
		}

		this.SetScanningState(true);
		// Progress created here posts its callbacks to the UI thread; reports that arrive after
		// cancellation are ignored so they do not overwrite "Cancelling...".
		System.IProgress<OpenBveTextureTools.Core.ScanProgress> progress = new System.Progress<OpenBveTextureTools.Core.ScanProgress>(value => {
			if (!cancellationToken.IsCancellationRequested) {
				this.TexturesStatusText.Text = $"Scanning... {value.ProcessedTextures} textures";
			}
		});

		try {
			OpenBveTextureTools.Core.TextureScanResult result = await OpenBveTextureTools.Core.TextureScanner.ScanAsync(rootFolder, progress, cancellationToken);
			// The scanner may return normally despite a cancel request, and such results are
			// thrown away rather than listed.
			cancellationToken.ThrowIfCancellationRequested();
			foreach (OpenBveTextureTools.Core.TextureInfo texture in result.Textures) {
				this.FilesList.Items.Add(texture);
			}

			this.UpdateStatusBar();
			MainWindow.ShowFailures(
				"Some textures could not be loaded:",
				result.Failures.Select(failure => failure.Message)
			);
		} catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
			// Only cancellation of this scan's own token is swallowed; any other
			// OperationCanceledException falls through to the error box.
			return;
		} catch (System.Exception ex) {
			System.Windows.MessageBox.Show(
				"The texture folder could not be scanned:\n\n" + ex.Message,
				"OpenBVE Alpha Fixer",
				System.Windows.MessageBoxButton.OK,
				System.Windows.MessageBoxImage.Error
			);
		} finally {
			// Runs on success, failure and cancellation, so the buttons are always re-enabled.
			this.SetScanningState(false);
			this.UpdateStatusBar();
		}
	}

	private async System.Threading.Tasks.Task CancelActiveScanAsync() {
		System.Threading.CancellationTokenSource cancellationSource = this._scanCancellationSource;
		System.Threading.Tasks.Task scanTask = this._activeScanTask;
		if (cancellationSource == null || scanTask == null) {
			return;
		}

		// Awaiting after Cancel guarantees the old scan has cleaned up before the caller
		// continues; its cancellation exception is expected and ignored.
		cancellationSource.Cancel();
		try {
			await scanTask;
		} catch (System.OperationCanceledException) {
		}
	}

	private async void CancelScanButton_Click(object sender, System.Windows.RoutedEventArgs e) {
		// Disabling the button stops repeated cancel requests while the scan winds down.
		this.CancelScanButton.IsEnabled = false;
		this.TexturesStatusText.Text = "Cancelling...";
		await this.CancelActiveScanAsync();
	}

	private void SetScanningState(bool isScanning) {
		this.BrowseButton.IsEnabled = !isScanning;
		this.CancelScanButton.IsEnabled = isScanning;
		this.FilesList.IsEnabled = !isScanning;
		this.SetProcessingButtonsEnabled(!isScanning);
	}

	private async void AnalyzeButton_Click(object sender, System.Windows.RoutedEventArgs e) {
		// The selection is read and materialised on the UI thread before Task.Run, and it falls
		// back to every row when nothing is selected.
		List<(OpenBveTextureTools.Core.TextureInfo Texture, string FileName)> textures =
			this.GetSelectedTextures()
			.Select(texture => (texture, texture.FullPath))
			.ToList();

		this.SetProcessingButtonsEnabled(false);
		try {
			List<(OpenBveTextureTools.Core.TextureInfo Texture, int? InvalidPixels, Exception Exception)> results =
				await System.Threading.Tasks.Task.Run(() => {
					List<(OpenBveTextureTools.Core.TextureInfo Texture, int? InvalidPixels, Exception Exception)> analyzed =
						new List<(OpenBveTextureTools.Core.TextureInfo Texture, int? InvalidPixels, Exception Exception)>();
					foreach ((OpenBveTextureTools.Core.TextureInfo Texture, string FileName) item in textures) {
						// A per-file try keeps one bad file from stopping the rest; its exception
						// travels back in the tuple.
						try {
							int invalidPixels = OpenBveTextureTools.Core.AlphaProcessor.CountInvalidAlphaPixels(item.FileName);
							analyzed.Add((item.Texture, invalidPixels, null));
						} catch (Exception ex) {
							analyzed.Add((item.Texture, null, ex));
						}
					}

					return analyzed;
				});

			List<string> failures = new List<string>();
			foreach ((OpenBveTextureTools.Core.TextureInfo Texture, int? InvalidPixels, Exception Exception) result in results) {
				if (result.Exception != null) {
					failures.Add(MainWindow.FormatFailure(result.Texture.FullPath, result.Texture.Folder, result.Exception));
					continue;
				}

				// InvalidPixels always has a value when Exception is null. Re-analysis also clears
				// IsProcessed.
				result.Texture.InvalidAlphaPixels = result.InvalidPixels.Value;
				result.Texture.IsProcessed = false;
			}

			// Refresh redraws the rows with the new counts and reapplies the current sort.
			this.FilesList.Items.Refresh();
			this.UpdateStatusBar();
			MainWindow.ShowFailures("Some textures could not be analyzed:", failures);
		} finally {
			this.SetProcessingButtonsEnabled(true);
		}
	}

	private async void FixButton_Click(object sender, System.Windows.RoutedEventArgs e) {
		// Unlike Analyze, Fix uses only the explicit selection, filtered by CanFixTexture.
		List<(string FileName, string Folder)> textures =
			this.GetSelectedTexturesOnly()
			.Where(MainWindow.CanFixTexture)
			.Select(texture => (texture.FullPath, texture.Folder))
			.ToList();

		if (textures.Count == 0) {
			System.Windows.MessageBox.Show("Select analyzed textures with invalid alpha pixels to fix first.");
			return;
		}

		this.SetProcessingButtonsEnabled(false);
		try {
			List<(string FileName, string Folder, string NewFileName, int Width, int Height, Exception Exception)> results =
				await System.Threading.Tasks.Task.Run(() => {
					List<(string FileName, string Folder, string NewFileName, int Width, int Height, Exception Exception)> fixedTextures =
						new List<(string FileName, string Folder, string NewFileName, int Width, int Height, Exception Exception)>();
					foreach ((string FileName, string Folder) item in textures) {
						try {
							string newFileName = OpenBveTextureTools.Core.AlphaProcessor.Fix(item.FileName, OpenBveTextureTools.Core.AlphaProcessor.FixThreshold);
							(int width, int height) = OpenBveTextureTools.Core.AlphaProcessor.GetDimensions(newFileName);
							fixedTextures.Add((item.FileName, item.Folder, newFileName, width, height, null));
						} catch (Exception ex) {
							fixedTextures.Add((item.FileName, item.Folder, null, 0, 0, ex));
						}
					}

					return fixedTextures;
				});

			List<string> failures = new List<string>();
			int fixedCount = 0;
			foreach ((string FileName, string Folder, string NewFileName, int Width, int Height, Exception Exception) result in results) {
				if (result.Exception != null) {
					failures.Add(MainWindow.FormatFailure(result.FileName, result.Folder, result.Exception));
					continue;
				}

				// Each fixed file becomes a new row marked processed with count -1, which
				// CanFixTexture rejects and StatusColorConverter shows in blue; a null name is
				// neither added nor counted.
				if (result.NewFileName != null) {
					this.FilesList.Items.Add(
						new OpenBveTextureTools.Core.TextureInfo {
							FileName = System.IO.Path.GetFileName(result.NewFileName),
							Folder = result.Folder,
							FullPath = result.NewFileName,
							Width = result.Width,
							Height = result.Height,
							InvalidAlphaPixels = -1,
							IsProcessed = true
						}
					);
					fixedCount++;
				}
			}

			this.FilesList.Items.Refresh();
			this.UpdateStatusBar();

			if (fixedCount > 0) {
				System.Windows.MessageBox.Show($"Successfully fixed {fixedCount} texture(s).");
			}

			MainWindow.ShowFailures("Some textures could not be fixed:", failures);
		} finally {
			this.SetProcessingButtonsEnabled(true);
		}
	}

	/// <summary>
	/// Needs a positive count, so rows reading 0 (clean) or -1 (fixed output) are skipped.
	/// </summary>
	private static bool CanFixTexture(OpenBveTextureTools.Core.TextureInfo texture) {
		return !texture.IsProcessed && texture.InvalidAlphaPixels > 0;
	}

	private void SetProcessingButtonsEnabled(bool isEnabled) {
		this.AnalyzeButton.IsEnabled = isEnabled;
		this.SelectInvalidButton.IsEnabled = isEnabled;
		this.FixButton.IsEnabled = isEnabled;
	}

	private void ColumnHeader_Click(object sender, System.Windows.RoutedEventArgs e) {
		if (sender is not GridViewColumnHeader header || header.Tag is not string columnName) {
			return;
		}

		// Clicking the same column while it is ascending flips to descending; any other click
		// sorts ascending, for example Folder, Folder, Name gives ascending, descending,
		// ascending.
		this._sortDirection = this._sortColumn == columnName && this._sortDirection == ListSortDirection.Ascending
			? ListSortDirection.Descending
			: ListSortDirection.Ascending;
		this._sortColumn = columnName;

		this.FilesList.Items.SortDescriptions.Clear();
		// Size sorts by width, then height, in the same direction.
		if (columnName == "Size") {
			this.FilesList.Items.SortDescriptions.Add(new SortDescription("Width", this._sortDirection));
			this.FilesList.Items.SortDescriptions.Add(new SortDescription("Height", this._sortDirection));
			return;
		}

		// Unknown tags fall back to sorting by file name.
		string sortField = columnName switch {
			"Folder" => "Folder",
			"Status" => "StatusSortOrder",
			_ => "FileName"
		};
		this.FilesList.Items.SortDescriptions.Add(new SortDescription(sortField, this._sortDirection));
		// Status ties are broken by file name, always ascending.
		if (columnName == "Status") {
			this.FilesList.Items.SortDescriptions.Add(new SortDescription("FileName", ListSortDirection.Ascending));
		}
	}

	private static string FormatFailure(string fullPath, string folder, Exception exception) {
		// Shows the folder joined with the bare file name, or the full path when folder is null,
		// followed by ": " and the exception message.
		string displayName = folder == null ? fullPath : System.IO.Path.Combine(folder, System.IO.Path.GetFileName(fullPath));
		return displayName + ": " + exception.Message;
	}

	private static void ShowFailures(string heading, IEnumerable<string> failures) {
		// The sequence is materialised once; an empty list shows no box.
		List<string> list = failures.ToList();
		if (list.Count == 0) {
			return;
		}

		System.Windows.MessageBox.Show(
			heading + "\n\n" + string.Join("\n", list),
			"OpenBVE Alpha Fixer",
			System.Windows.MessageBoxButton.OK,
			System.Windows.MessageBoxImage.Error
		);
	}

	private IEnumerable<OpenBveTextureTools.Core.TextureInfo> GetSelectedTexturesOnly() {
		return this.FilesList.SelectedItems.Cast<OpenBveTextureTools.Core.TextureInfo>();
	}

	private IEnumerable<OpenBveTextureTools.Core.TextureInfo> GetSelectedTextures() {
		// With nothing selected, every listed row is returned instead.
		if (this.FilesList.SelectedItems.Count > 0) {
			return this.FilesList.SelectedItems.Cast<OpenBveTextureTools.Core.TextureInfo>();
		}
		return this.FilesList.Items.Cast<OpenBveTextureTools.Core.TextureInfo>();
	}

	private void SelectInvalidButton_Click(object sender, System.Windows.RoutedEventArgs e) {
		this.FilesList.SelectedItems.Clear();
		foreach (OpenBveTextureTools.Core.TextureInfo texture in this.FilesList.Items) {
			// Only rows with a positive invalid count are selected; unanalyzed or fixed rows are
			// left out.
			if (texture.InvalidAlphaPixels > 0) {
				this.FilesList.SelectedItems.Add(texture);
			}
		}

		this.FilesList.Focus();
		this.UpdateStatusBar();
	}

	private void UpdateStatusBar() {
		int totalCount = this.FilesList.Items.Count;
		// Fixed rows (-1) and clean rows (0) are not counted as invalid.
		int invalidCount = this.FilesList.Items.Cast<OpenBveTextureTools.Core.TextureInfo>().Count(t => t.InvalidAlphaPixels > 0);
		int selectedCount = this.FilesList.SelectedItems.Count;

		this.TexturesStatusText.Text = $"Textures: {totalCount}";
		this.InvalidStatusText.Text = $"Invalid alpha: {invalidCount}";
		this.SelectedStatusText.Text = $"Selected: {selectedCount}";
	}

	private void FilesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
		this.UpdateStatusBar();
	}
}
