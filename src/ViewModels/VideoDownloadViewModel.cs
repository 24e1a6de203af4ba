/*
 * Drives the screen that confirms and runs an offline download of the video in
 * AppShellDataService.CurrentDownloadVideo, which the constructor requires. On creation it loads
 * byte sizes for the 360p, 720p and 1080p variants, estimates missing ones from bandwidth and
 * duration, and shows them as text. A download first checks the downloaded-video limit and the
 * free storage for the selected variant. It then runs VideoDownloadService with a fresh
 * cancellation source and a progress reporter that feeds DownloadProgress. Success, cancellation
 * and Close all leave by navigating one level back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Eureka.Models;
using Eureka.Services;
using static Eureka.Utils.AppLogger;
using Microsoft.Maui.Controls;

namespace Eureka.ViewModels
{
	/// <summary>
	///     ViewModel for the video download confirmation screen. Size estimates and
	///     download state are blended here.
	/// </summary>
	public class VideoDownloadViewModel : BindableObject
	{
		private const string Variant360p = "360p";
		private const string Variant720p = "720p";
		private const string Variant1080p = "1080p";

		/// <summary>
		/// A download is refused once 20 are stored. The 50 MiB buffer is added to the size
		/// estimate, so that much space must remain free beyond it.
		/// </summary>
		private const int MaxDownloadedVideosPerUser = 20;
		private const long StorageBufferBytes = 50L * 1024 * 1024;
		/// <summary>
		/// Passed to the download service with each request.
		/// </summary>
		private const bool RequireWifiForDownload = true;
		private const int DownloadCompleteFlashDelayMs = 1200;

		private readonly DrmVideo _video;
		/// <summary>
		/// Set only while a download runs. CancelAsync signals it, and StartDownloadAsync's finally
		/// disposes and clears it.
		/// </summary>
		private CancellationTokenSource _cts;

		/// <summary>
		/// Null when no size was measured or estimated; the storage check is then skipped for that
		/// variant.
		/// </summary>
		private long? _bytes360;
		private long? _bytes720;
		private long? _bytes1080;
		private bool _isDownloading;
		private double _downloadProgress;
		private bool _isComplete;
		private string _errorMessage;
		/// <summary>
		/// 360p is preselected, so DownloadCommand can run before any choice is made.
		/// </summary>
		private string _selectedVariant = Variant360p;

		/// <summary>
		/// "..." is shown until LoadSizesAsync replaces it.
		/// </summary>
		private string _size360Display = "...";
		private string _size720Display = "...";
		private string _size1080Display = "...";

		public VideoDownloadViewModel()
		{
			_video = AppShellDataService.CurrentDownloadVideo
				  ?? throw new InvalidOperationException("No download video set.");

			// The CanExecute check is re-run from the SelectedVariant and IsDownloading setters.
			DownloadCommand = new Command(
				async () => await StartDownloadAsync(),
				() => !IsDownloading && SelectedVariant != null);
			CancelCommand = new Command(async () => await CancelAsync());
			CloseCommand = new Command(async () => await Shell.Current.GoToAsync(".."));

			// Not awaited. LoadSizesAsync catches its own exceptions, so a failure only leaves
			// placeholder text.
			_ = LoadSizesAsync();
		}

		// ---------------------- Display ----------------------

		public string Title => _video.Title;
		public string DefinitionPlainText => _video.DefinitionPlainText;
		public bool HasDefinition => !string.IsNullOrWhiteSpace(DefinitionPlainText);

		public string SelectedVariant
		{
			get => _selectedVariant;
			set
			{
				// No equality check: every set raises all the dependent notices and re-queries
				// DownloadCommand.
				_selectedVariant = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(Is360Selected));
				OnPropertyChanged(nameof(Is720Selected));
				OnPropertyChanged(nameof(Is1080Selected));
				OnPropertyChanged(nameof(SelectedSizeDisplay));
				((Command)DownloadCommand).ChangeCanExecute();
			}
		}

		public bool Is360Selected => SelectedVariant == Variant360p;
		public bool Is720Selected => SelectedVariant == Variant720p;
		public bool Is1080Selected => SelectedVariant == Variant1080p;

		public ICommand Select360Command => new Command(() => SelectedVariant = Variant360p);
		public ICommand Select720Command => new Command(() => SelectedVariant = Variant720p);
		public ICommand Select1080Command => new Command(() => SelectedVariant = Variant1080p);

		public string Size360Display
		{
			get => _size360Display;
			set { _size360Display = value; OnPropertyChanged(); OnPropertyChanged(nameof(SelectedSizeDisplay)); }
		}

		public string Size720Display
		{
			get => _size720Display;
			set { _size720Display = value; OnPropertyChanged(); OnPropertyChanged(nameof(SelectedSizeDisplay)); }
		}

		public string Size1080Display
		{
			get => _size1080Display;
			set { _size1080Display = value; OnPropertyChanged(); OnPropertyChanged(nameof(SelectedSizeDisplay)); }
		}

		public string SelectedSizeDisplay => SelectedVariant switch
		{
			Variant360p => Size360Display,
			Variant720p => Size720Display,
			Variant1080p => Size1080Display,
			_ => string.Empty,
		};

		/// <summary>
		/// Loads size options async and creates Display review string on download screen.
		/// </summary>
		private async Task LoadSizesAsync()
		{
			try
			{
				// All three lookups start before any await, so they run concurrently.
				var size360Task = VideoVariantEstimator.GetActualSizeBytesAsync(_video.AssetId, Variant360p, _video.Title);
				var size720Task = VideoVariantEstimator.GetActualSizeBytesAsync(_video.AssetId, Variant720p, _video.Title);
				var size1080Task = VideoVariantEstimator.GetActualSizeBytesAsync(_video.AssetId, Variant1080p, _video.Title);

				long?[] sizes;
				try
				{
					// If any one lookup throws, all three sizes are treated as unknown.
					sizes = await Task.WhenAll(size360Task, size720Task, size1080Task);
				}
				catch
				{
					sizes = new long?[3];
				}

				// Falls back to bandwidth only when a size is missing and the duration is
				// positive. Only the gaps are filled, so measured sizes are kept.
				if ((!sizes[0].HasValue || !sizes[1].HasValue || !sizes[2].HasValue)
					&& _video.DurationSeconds > 0)
				{
					var bandwidths = await VideoVariantEstimator.GetBandwidthsAsync(_video.AssetId, _video.Title);
					if (!sizes[0].HasValue && bandwidths.TryGetValue(Variant360p, out var bw0))
						sizes[0] = VideoVariantEstimator.EstimateBytes(_video.DurationSeconds, bw0);
					if (!sizes[1].HasValue && bandwidths.TryGetValue(Variant720p, out var bw1))
						sizes[1] = VideoVariantEstimator.EstimateBytes(_video.DurationSeconds, bw1);
					if (!sizes[2].HasValue && bandwidths.TryGetValue(Variant1080p, out var bw2))
						sizes[2] = VideoVariantEstimator.EstimateBytes(_video.DurationSeconds, bw2);
				}

				// A positive size is formatted; a missing or zero size shows a word instead, for
				// example "better quality" for 720p.
				Size360Display = sizes[0] is > 0 ? VideoVariantEstimator.FormatBytes(sizes[0]!.Value) : "smaller file";
				Size720Display = sizes[1] is > 0 ? VideoVariantEstimator.FormatBytes(sizes[1]!.Value) : "better quality";
				Size1080Display = sizes[2] is > 0 ? VideoVariantEstimator.FormatBytes(sizes[2]!.Value) : "largest file";

				// Raw values, including zero, are kept for the storage check; if an exception is
				// thrown above, they stay null.
				_bytes360 = sizes[0];
				_bytes720 = sizes[1];
				_bytes1080 = sizes[2];
			}
			catch
			{
				Size360Display = "smaller file";
				Size720Display = "better quality";
				Size1080Display = "largest file";
			}
		}

		// ---------------------- State ----------------------

		public bool ShowActionButtons => !IsDownloading && !IsComplete;

		public bool IsDownloading
		{
			get => _isDownloading;
			set
			{
				_isDownloading = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(IsNotDownloading));
				OnPropertyChanged(nameof(ShowActionButtons));
				((Command)DownloadCommand).ChangeCanExecute();
			}
		}
		public bool IsNotDownloading => !IsDownloading;

		public double DownloadProgress
		{
			get => _downloadProgress;
			set { _downloadProgress = value; OnPropertyChanged(); OnPropertyChanged(nameof(DownloadProgressDisplay)); }
		}
		/// <summary>
		/// For example, 0.426 shows as "43%".
		/// </summary>
		public string DownloadProgressDisplay => $"{DownloadProgress * 100:0}%";

		public bool IsComplete
		{
			get => _isComplete;
			set { _isComplete = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowActionButtons)); }
		}

		public string ErrorMessage
		{
			get => _errorMessage;
			set { _errorMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasError)); }
		}
		public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

		// ---------------------- Commands ----------------------

		public ICommand DownloadCommand { get; }
		public ICommand CancelCommand { get; }
		public ICommand CloseCommand { get; }

		private async Task StartDownloadAsync()
		{
			if (SelectedVariant == null || IsDownloading)
			{
				return;
			}

			// Set before the checks' awaits, so a second tap meanwhile starts no second download.
			IsDownloading = true;
			var downloadedCount = await SecureStorageLocalVideoIndex.GetDownloadedCountAsync();
			// The check uses >=, so a count of exactly 20 is already refused.
			if (downloadedCount >= MaxDownloadedVideosPerUser)
			{
				ErrorMessage = $"You already have {MaxDownloadedVideosPerUser} videos downloaded. " +
							   "Delete a video before downloading another.";
				IsDownloading = false;
				return;
			}

			var estimated = SelectedVariant switch
			{
				Variant360p => _bytes360,
				Variant720p => _bytes720,
				Variant1080p => _bytes1080,
				_ => null
			};

			// Free space is checked only when both the estimate and the free bytes are known. An
			// estimate of 300,000,000 bytes with 320,000,000 free fails, because 352,428,800 bytes
			// are needed.
			if (estimated is { })
			{
				var free = StorageInfoService.GetAvailableBytes();
				if (free is { } f && f < estimated.Value + StorageBufferBytes)
				{
					ErrorMessage = "Not enough storage. Need " + VideoVariantEstimator.FormatBytes(estimated.Value) + " free.";
					IsDownloading = false;
					return;
				}
			}

			ErrorMessage = null;
			DownloadProgress = 0;

			// A new source per download, so an earlier cancel cannot affect this one.
			_cts = new CancellationTokenSource();

			try
			{
				// Clamps reports into 0..1, so 1.03 shows 100%. Progress<T> raises reports on the
				// context captured when it is created.
				var progress = new Progress<double>(p => DownloadProgress = Math.Max(0, Math.Min(1, p)));

				var result = await VideoDownloadService.DownloadVideoAsync(
					_video,
					SelectedVariant,
					RequireWifiForDownload,
					_cts.Token,
					progress);

				// A cancelled download comes back as a result, not an exception: go back, as the
				// catch below does for one that throws.
				if (result.WasCanceled)
				{
					await Shell.Current.GoToAsync("..");
					return;
				}

				if (!result.Succeeded)
				{
					// The screen stays open with the message; the finally below clears
					// IsDownloading.
					ErrorMessage = result.Message ?? "Download failed.";
					return;
				}

				IsDownloading = false;
				IsComplete = true;

				// Brief "Downloaded ✓" flash before we pop back so the user has
				// a visible confirmation that the new card is real.
				await Task.Delay(DownloadCompleteFlashDelayMs);
				await Shell.Current.GoToAsync("..");
			}
			catch (OperationCanceledException)
			{
				// Cancellation thrown as an exception leaves the same way as a cancelled result.
				await Shell.Current.GoToAsync("..");
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Video download failed");
				// Any other failure is logged and shown, and the screen stays open for a retry.
				ErrorMessage = ex.Message;
			}
			finally
			{
				// Runs on every path, including the returns inside the try, so the buttons come
				// back and the source is released.
				IsDownloading = false;
				_cts?.Dispose();
				_cts = null;
			}
		}

		private async Task CancelAsync()
		{
			// _cts is null when nothing is downloading, which makes this a no-op.
			try { _cts?.Cancel(); } catch { /* ignore */ }

			// While a download is running, the cancellation path in StartDownloadAsync
			// navigates back, so only pop here when nothing is downloading.
			if (!IsDownloading)
			{
				await Shell.Current.GoToAsync("..");
			}
		}
	}
}
