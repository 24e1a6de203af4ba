/*
 * Presents one video in the list and routes its actions: a single primary button plays a
 * downloaded video or starts the download flow, and separate commands download, play, delete,
 * cancel or show the definition. Download state is read from the wrapped DrmVideo, where a
 * non-blank DownloadVariant means downloaded. Downloading itself happens on the download page,
 * which this class reaches by setting shared AppShellDataService fields and navigating. Playback,
 * the offline flag, the downloaded count and list reloads all go through the parent
 * VideosViewModel.
 */
using System.Windows.Input;
using System.Text.RegularExpressions;
using Eureka.Models;
using Eureka.Services;
using Eureka.Utils;
using Eureka.Views;

namespace Eureka.ViewModels;

public class VideoItemViewModel : BindableObject
{
    /// <summary>
    /// Owning list view model; it supplies the offline flag, playback, the downloaded-count refresh
    /// and the list reload after an offline delete.
    /// </summary>
    private readonly VideosViewModel _parent;
    private CancellationTokenSource? _downloadCts;

    /// <summary>
    /// Set only while DeleteAsync runs; DownloadAsync and DeleteAsync both return at once while it
    /// is true.
    /// </summary>
    private bool _isBusy;

    public ICommand DownloadCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand DeleteCommand { get; }

    public DrmVideo DrmVideo { get; }

    /// <summary>
    /// Known variants map to a label, case-insensitively; any other value is upper-cased, so "4k"
    /// gives "4K", and null gives an empty string.
    /// </summary>
    private static string QualityLabel(string? variant) => variant?.ToLowerInvariant() switch
    {
        "360p"  => "Low Quality",
        "720p"  => "Medium Quality",
        "1080p" => "High Quality",
        _       => variant?.ToUpperInvariant() ?? string.Empty
    };

    /// <summary>
    /// Combines the variant, its label and the stored size: "720p" with a size of "1.2 GB" gives
    /// "720P · Medium Quality · 1.2 GB", and a blank size drops the last part.
    /// </summary>
    public string DownloadedSizeDisplay
    {
        get
        {
            if (!IsDownloaded) return string.Empty;
            var res  = DrmVideo.DownloadVariant.ToUpperInvariant();
            var lbl  = QualityLabel(DrmVideo.DownloadVariant);
            var size = DrmVideo.DownloadedSizeDisplay;
            return string.IsNullOrWhiteSpace(size) ? $"{res} · {lbl}" : $"{res} · {lbl} · {size}";
        }
    }
    public string DefinitionHtml => DrmVideo.DefinitionHtml;

    public ICommand CancelCommand => new Command(() =>
    {
        // Any exception thrown by Cancel, for example on a disposed source, is swallowed so the
        // tap never surfaces an error.
        try { _downloadCts?.Cancel(); } catch { }
    });

    // Single toggle button command
    public ICommand PrimaryActionCommand => new Command(async () =>
    {
        // Plays when the video is downloaded and otherwise goes through DownloadAsync, with its
        // offline and limit checks.
        if (IsDownloading)
            return; // ignore extra taps while downloading

        if (IsDownloaded)
            await PlayAsync();
        else
            await DownloadAsync();
    });

    // Properties from underlying data
    public string Title => DrmVideo.Title;
    public string SeminarTitle => DrmVideo.SeminarTitle;
    public string Definition => DrmVideo.Definition;
    public bool HasDefinition => !string.IsNullOrWhiteSpace(DrmVideo.Definition);

    public ICommand ShowDefinitionCommand => new Command(async () =>
    {
        // Does nothing when the definition is blank, so no empty alert is shown.
        if (!HasDefinition) return;

        // Strips tags with a simple regex so the alert shows plain text. Entities such as &amp;
        // are left as they are.
        var plain = Regex.Replace(DrmVideo.Definition ?? "", "<[^>]+>", "").Trim();
        await Shell.Current.DisplayAlert(Title, plain, "Close");
    });

    // Formatted durations and dates
    public string DurationDisplay
    {
        get
        {
            // Zero or negative durations show nothing. 3725 seconds gives "1h 02m"; 125 seconds
            // gives "2m 05s".
            if (DrmVideo.DurationSeconds <= 0) return string.Empty;
            var ts = TimeSpan.FromSeconds(DrmVideo.DurationSeconds);
            return ts.TotalHours >= 1
                ? $"{(int)ts.TotalHours}h {ts.Minutes:D2}m"
                : $"{ts.Minutes}m {ts.Seconds:D2}s";
        }
    }

    /// <summary>
    /// Converts the stored expiration to the device's time zone before formatting, so the shown day
    /// follows the user's zone.
    /// </summary>
    public string ExpirationDisplay => $"Expires {DrmVideo.Expiration.ToLocalTime():MMM d, yyyy}";

    // --- DOWNLOAD STATE ---
    public bool IsDownloaded => !string.IsNullOrWhiteSpace(DrmVideo.DownloadVariant);

    public string DownloadVariantDisplay =>
        IsDownloaded ? DrmVideo.DownloadVariant.ToUpperInvariant() : string.Empty;
        
    /// <summary>
    /// Starts visible.
    /// </summary>
    private bool _isVisibleInList = true;

    public VideoItemViewModel(DrmVideo video, VideosViewModel parent)
    {
        DrmVideo = video;
        _parent = parent;

        // Each command wraps a private method, so the busy and state checks run the same way
        // whichever command is used.
        DownloadCommand = new Command(async () => await DownloadAsync());
        PlayCommand = new Command(async () => await PlayAsync());
        DeleteCommand = new Command(async () => await DeleteAsync());
    }

    // Public wrapper for the private DeleteAsync.
    public Task DeleteAsyncPublic() => DeleteAsync();

    public bool IsBusy
    {
        get { return _isBusy; }
        set
        {
            _isBusy = value;
            // IsNotBusy is computed from IsBusy, so it is raised here as well for bindings that
            // use the inverse.
            OnPropertyChanged("IsBusy");
            OnPropertyChanged("IsNotBusy");
        }
    }

    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// Raised from the IsDownloading setter, since it has no backing field of its own.
    /// </summary>
    public bool CanCancel => IsDownloading;

    public bool IsVisibleInList
    {
        get => _isVisibleInList;
        set
        {
            // Raises nothing when the value is unchanged.
            if (_isVisibleInList == value) return;
            _isVisibleInList = value;
            OnPropertyChanged(nameof(IsVisibleInList));
        }
    }

    private bool _isDownloading;
    private double _downloadProgress; // 0.0–1.0

    
    public bool IsDownloading
    {
        get => _isDownloading;
        set
        {
            _isDownloading = value;
            OnPropertyChanged(nameof(IsDownloading));
            OnPropertyChanged(nameof(CanCancel));
        }
    }
    
    public double DownloadProgress
    {
        get => _downloadProgress;
        set
        {
            _downloadProgress = value;
            OnPropertyChanged(nameof(DownloadProgress));
        }
    }

    private async Task DownloadAsync()
    {
        // Only checks and hands off: a busy item, an offline device or a full download index stops
        // here, and otherwise the download page is opened for this video.
        if (IsBusy) return;

        // Check connectivity before navigating.
        if (_parent.IsOffline)
        {
            await Shell.Current.DisplayAlert(
                "Offline",
                "Connect to the internet to download videos.",
                "OK");
            return;
        }

        // Block downloads at the download limit.
        int currentCount = await SecureStorageLocalVideoIndex.GetDownloadedCountAsync();
        // The cap counts entries in the local index.
        if (currentCount >= VideoDownloadService.MaxDownloadedVideos)
        {
            await Shell.Current.DisplayAlert(
                "Download Limit Reached",
                $"You can have up to {VideoDownloadService.MaxDownloadedVideos} videos downloaded at a time. " +
                "Please delete a downloaded video before downloading another.",
                "OK");
            return;
        }

        // Navigate to the download page.
        AppShellDataService.LastActiveVideoDbId = DrmVideo.VideoDbId;
        // The download page reads these shared fields, so both are set before navigating.
        AppShellDataService.CurrentDownloadVideo = DrmVideo;
        await Shell.Current.GoToAsync("VideoDownloadPage");
    }

    private async Task PlayAsync()
    {
        if (!IsDownloaded)
        {
            await Shell.Current.DisplayAlert("Not downloaded", "Download this video first.", "OK");
            return;
        }

        await _parent.PlayDownloadedAsync(DrmVideo.VideoDbId);
    }

    private async Task DeleteAsync()
    {
        // Nothing happens while a delete is already running.
        if (IsBusy) return;

        var confirm = await Shell.Current.DisplayAlert(
            "Delete download",
            "Remove this downloaded video from this device?",
            "Delete",
            "Cancel");

        if (!confirm) return;

        // Set only after the user confirms, so cancelling the dialog leaves the item untouched.
        IsBusy = true;
        try
        {
            // Delete files on disk.
            await FilesystemLocalVideoService.DeleteAssetAsync(DrmVideo.AssetId);

            // Remove from the local index.
            await SecureStorageLocalVideoIndex.RemoveAsync(DrmVideo.VideoDbId, save: true);

            // Refresh the downloaded count from the index (single source of truth).
            int newCount = await SecureStorageLocalVideoIndex.GetDownloadedCountAsync();
            // The parent's count is taken from the index after removal rather than decremented, so
            // it matches what the download-limit check reads.
            _parent.RefreshDownloadedCount(newCount);

            // Clear playback position — video is no longer downloaded.
            VideoPositionService.ClearPosition(DrmVideo.VideoDbId);

            // Reset download state on the view model.
            DrmVideo.DownloadVariant         = null;
            // With DownloadVariant null, IsDownloaded turns false and the primary action turns
            // back into download.
            DrmVideo.SubtitleLanguages       = null;
            DrmVideo.DownloadedBytes         = null;

            // These properties are computed from DrmVideo, so raising them is enough for bindings
            // to show the reset state.
            OnPropertyChanged(nameof(IsDownloaded));
            OnPropertyChanged(nameof(DownloadVariantDisplay));
            OnPropertyChanged(nameof(DownloadedSizeDisplay));

            // If offline, reload the list from local storage.
            if (_parent.IsOffline)
            {
                // The offline list holds only downloaded entries from the index, so a reload
                // removes this item from view.
                await _parent.LoadVideosAsync();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Delete download failed");
            // The failure is logged and shown; steps that already finished before the exception
            // are not undone.
            await Shell.Current.DisplayAlert("Delete failed", ex.Message, "OK");
        }
        finally
        {
            // Cleared in finally so a failed delete never leaves the item stuck busy.
            IsBusy = false;
        }
    }

    // Call this after the download page has persisted/cleared the active job for this video.
    public void RefreshDownloadState()
    {
        // The three properties are read from DrmVideo, so raising them makes bindings pick up
        // whatever download state it now holds.
        OnPropertyChanged(nameof(IsDownloaded));
        OnPropertyChanged(nameof(DownloadVariantDisplay));
        OnPropertyChanged(nameof(DownloadedSizeDisplay));
    }
}
