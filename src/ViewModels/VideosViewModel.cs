/*
 * Builds the seminar-grouped video list for the videos page and keeps it in step with
 * connectivity, local downloads, a downloaded-only toggle and a search box. LoadVideosAsync reads
 * the secure-storage index, then either shows only downloaded entries when offline or fetches the
 * API list, removes index entries missing from it, and copies local download state onto the API
 * items. The result is stored as canonical sorted groups; RebuildFilteredGroups derives
 * FilteredVideoGroups from them, posting the new collection to the main thread. The toggle and the
 * expanded seminars are persisted in Preferences. OnAppearing subscribes to connectivity changes
 * and loads; OnDisappearing unsubscribes and cancels a pending search.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Eureka.Models;
using Eureka.Services;
using Eureka.Utils;
using Eureka.Views;

namespace Eureka.ViewModels;

public class VideosViewModel : BindableObject
{
    // Preference key for storing the default video quality variant
    private const string PrefKey_DefaultVideoVariant = "DefaultVideoDownloadVariant";
    /// <summary>
    /// Holds a JSON array of the seminar titles the user expanded.
    /// </summary>
    private const string ExpandedKey = "VideosPage.ExpandedSeminars.v1";
    private const string PrefKey_ShowDownloadedOnly = "VideosPage.ShowDownloadedOnly.v1";

    /// <summary>
    /// Search rebuilds wait this long after the last change to SearchText.
    /// </summary>
    private const int SearchDebounceMilliseconds = 300;

    private CancellationTokenSource? _searchDebounceCts;

    private bool _isBusy;
    private bool _isOffline;
    private int _downloadedVideoCount;

    private ObservableCollection<VideoGroupViewModel> _filteredVideoGroups = new();

    public ObservableCollection<VideoGroupViewModel> FilteredVideoGroups
    {
        get => _filteredVideoGroups;
        // Always replaced as a whole collection on the main thread, never edited in place.
        private set
        {
            _filteredVideoGroups = value;
            OnPropertyChanged(nameof(FilteredVideoGroups));
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            _isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    public bool IsOffline
    {
        get => _isOffline;
        set
        {
            _isOffline = value;
            OnPropertyChanged(nameof(IsOffline));
        }
    }

    private string _loadResultMessage = "";

    public string LoadResultMessage
    {
        get => _loadResultMessage;
        set
        {
            _loadResultMessage = value;
            OnPropertyChanged(nameof(LoadResultMessage));
        }
    }

    /// <summary>
    /// Read from Preferences when the view model is constructed and again in OnAppearing.
    /// </summary>
    private bool _showDownloadedOnly = Preferences.Get(PrefKey_ShowDownloadedOnly, false);

    public bool ShowDownloadedOnly
    {
        get => _showDownloadedOnly;
        set
        {
            // Unchanged values neither write Preferences nor rebuild.
            if (_showDownloadedOnly == value) return;
            _showDownloadedOnly = value;
            Preferences.Set(PrefKey_ShowDownloadedOnly, value);
            OnPropertyChanged(nameof(ShowDownloadedOnly));
            OnPropertyChanged(nameof(IsAllVideos));
            // Rebuilds right away from the in-memory groups, without reloading from storage or the
            // API.
            RebuildFilteredGroups();
        }
    }

    private string _searchText = "";

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value) return;
            _searchText = value;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(HasSearchText));
            // Unlike the toggle, typing only schedules a delayed rebuild so each keystroke does
            // not rebuild the list.
            DebounceRebuild();
        }
    }

    public bool HasSearchText
    {
        get => !string.IsNullOrWhiteSpace(_searchText);
    }

    /// <summary>
    /// Goes through the SearchText setter, so clearing also notifies and schedules a rebuild.
    /// </summary>
    public ICommand ClearSearchCommand => new Command(() => SearchText = "");

    public bool IsAllVideos => !_showDownloadedOnly;

    public Command LoadVideosCommand { get; }

    public ICommand ShowAllVideosCommand { get; }
    public ICommand ShowDownloadedOnlyCommand { get; }

    public VideosViewModel()
    {
        LoadVideosCommand = new Command(async () => await LoadVideosAsync());
        ShowAllVideosCommand = new Command(() => ShowDownloadedOnly = false);
        ShowDownloadedOnlyCommand = new Command(() => ShowDownloadedOnly = true);
    }

    public async Task OnAppearing()
    {
        // Sets the field directly so the stored value is not written back and no rebuild runs
        // before the load.
        _showDownloadedOnly = Preferences.Get(PrefKey_ShowDownloadedOnly, false);
        OnPropertyChanged(nameof(ShowDownloadedOnly));
        OnPropertyChanged(nameof(IsAllVideos));

        IsOffline = ConnectivityOfflineAware.IsOffline;
        // Subscribed before the first load's await, so an OnDisappearing during the load removes
        // it. Without the removal, each appearance would add another handler.
        ConnectivityOfflineAware.ConnectionStatusChanged += IsOfflineChanged;
        await LoadVideosAsync();
    }

    public void OnDisappearing()
    {
        // Removes the handler added in OnAppearing and drops any pending search rebuild.
        ConnectivityOfflineAware.ConnectionStatusChanged -= IsOfflineChanged;
        _searchDebounceCts?.Cancel();
        _searchDebounceCts?.Dispose();
        _searchDebounceCts = null;
    }

    private void IsOfflineChanged(object? sender, EventArgs e)
    {
        IsOffline = ConnectivityOfflineAware.IsOffline;

        // Posted to the main thread so the reload starts there; LoadVideosAsync returns at once if
        // a load is already running.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            LoadVideosCommand.Execute(null);
        });
    }

    public async Task LoadVideosAsync()
    {
        // Overlapping calls, such as a connectivity change during a load, return without doing
        // anything.
        if (IsBusy) return;

        IsBusy = true;
        LoadResultMessage = "";

        try
        {
            IsOffline = ConnectivityOfflineAware.IsOffline;

            // 1. Load local entries and apply download state.
            var local = await SecureStorageLocalVideoIndex.GetVideosAsync();
            // Keyed by VideoDbId; a duplicate id in the index makes ToDictionary throw, which ends
            // in the catch below with the exception message shown.
            var localById = local.ToDictionary(v => v.VideoDbId, v => v);

            // Counts only entries with a non-blank DownloadVariant, the same test IsDownloaded
            // uses.
            DownloadedVideoCount = localById.Values.Count(v => !string.IsNullOrWhiteSpace(v.DownloadVariant));

            List<DrmVideo> videos;

            // Offline mode lists only downloaded index entries, so videos that were never
            // downloaded do not appear.
            if (IsOffline)
            {
                // Build entirely from storage — no API call.
                videos = local
                    .Where(v => !string.IsNullOrWhiteSpace(v.DownloadVariant))
                    .ToList();
            }
            else
            {
                // 2. Fetch from API.
                var response = await HttpVideosService.GetVideosAsync(false);
                // A failed call or a missing list leaves the current groups in place and just
                // shows the message.
                if (!response.Succeeded || response.Value?.Videos == null)
                {
                    LoadResultMessage = $"Unable to load videos.";
                    return;
                }

                videos = response.Value.Videos.ToList();

                // 2b. Remove local download entries whose videoId is no longer valid for this account.
                var validVideoIds    = new HashSet<long>(videos.Select(v => v.VideoDbId));
                // Any index entry whose id is absent from the API list is dropped: with API ids
                // {1, 2} and index ids {2, 7}, only 7 is removed.
                var orphanedIds      = localById.Keys.Where(id => !validVideoIds.Contains(id)).ToList();

                foreach (long orphanId in orphanedIds)
                {
                    AppLogger.Logger.Info(
                        "[Videos] Removing orphaned index entry {0} — not in API response.", orphanId);

                    // save: false — batch all orphan removals into a single index write below.
                    await SecureStorageLocalVideoIndex.RemoveAsync(orphanId, save: false);
                    localById.Remove(orphanId);
                }

                if (orphanedIds.Count > 0)
                {
                    // One write after all removals; when nothing was orphaned no write happens and
                    // the earlier count stands.
                    await SecureStorageLocalVideoIndex.SaveAsync();
                    DownloadedVideoCount = localById.Values.Count(v => !string.IsNullOrWhiteSpace(v.DownloadVariant));
                }

                // 3. Merge local download state into API list.
                foreach (var v in videos)
                {
                    // API items carry no download state, so variant, subtitles and size are copied
                    // from the matching index entry.
                    if (localById.TryGetValue(v.VideoDbId, out var lv))
                    {
                        v.DownloadVariant   = lv.DownloadVariant;
                        v.SubtitleLanguages = lv.SubtitleLanguages;
                        v.DownloadedBytes   = lv.DownloadedBytes;

                        // The API key wins when present; the stored key is used only when the API
                        // returned a blank one.
                        if (string.IsNullOrWhiteSpace(v.EncryptionKey) && !string.IsNullOrWhiteSpace(lv.EncryptionKey))
                            v.EncryptionKey = lv.EncryptionKey;
                    }
                }
            }

            // 4. Group, sort, wrap — always rebuild from one canonical unfiltered source.
            _canonicalGroups = videos
                .OrderBy(v => v.SeminarTitle)
                .ThenBy(v => v.VideoOrder ?? int.MaxValue)
                .ThenBy(v => v.Title)
                .GroupBy(v => v.SeminarTitle ?? "")
                .Select(g => (g.Key ?? "", g.Select(v => new VideoItemViewModel(v, this)).ToList()))
                .ToList();

            // The canonical groups were ordered by seminar title, then VideoOrder with missing
            // orders last via int.MaxValue, then title, and GroupBy keeps that order; a null
            // seminar title becomes the "" group.
            RebuildFilteredGroups();

            // Checks the unfiltered groups, so this message means no videos at all, not that a
            // filter hid them.
            if (_canonicalGroups.Count == 0)
            {
                LoadResultMessage = IsOffline
                    ? "You do not have any videos on your local device to view in Offline mode."
                    : "No videos are available for your account.";
            }
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Error loading videos");
            // The raw exception message is shown to the user as the load result.
            LoadResultMessage = ex.Message;
        }
        finally
        {
            // Cleared in finally so any failure still allows the next load.
            IsBusy = false;
        }
    }

    // Canonical source — always contains the full unfiltered data in proper order.
    private List<(string Key, List<VideoItemViewModel>)> _canonicalGroups = new();

    /// <summary>
    /// Filters the canonical groups without changing them, so toggling or clearing the search
    /// always starts again from the full list.
    /// </summary>
    internal void RebuildFilteredGroups()
    {
        IEnumerable<(string Key, List<VideoItemViewModel>)> source = _canonicalGroups;

        // Toggle: "Downloaded" view — filter to downloaded items only.
        if (ShowDownloadedOnly)
        {
            // Keeps only downloaded items per seminar and drops seminars left empty.
            source = source
                .Select(g => (g.Key, g.Item2.Where(i => i.IsDownloaded).ToList()))
                .Where(g => g.Item2.Any(i => i.IsDownloaded));
        }

        // Search filter.
        string searchTerm = _searchText.Trim();
        bool isSearching  = !string.IsNullOrWhiteSpace(searchTerm);

        if (isSearching)
        {
            // With search "intro", a seminar titled "Intro Course" keeps all its videos, while a
            // seminar "Advanced" keeps only videos whose title contains "intro", ignoring case;
            // groups left empty are removed.
            source = source
                .Select(g =>
                {
                    // Match the seminar name → show every video in that seminar.
                    // Otherwise keep only the videos whose own title matches.
                    List<VideoItemViewModel> videos =
                        g.Key.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)
                            ? g.Item2
                            : g.Item2.Where(vm =>
                                vm.Title.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)).ToList();
                    return (g.Key, videos);
                })
                .Where(g => g.Item2.Count > 0);
        }

        var groups = source
            .Select(g =>
            {
                // While searching every matching group is shown expanded; otherwise the saved
                // expanded state is used.
                bool isExpanded = isSearching || GetExpanded(g.Key);
                return new VideoGroupViewModel(g.Key, g.Item2, this, isExpanded);
            })
            .ToList();

        // Posted to the main thread because the debounced search calls this from a thread-pool
        // continuation.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            FilteredVideoGroups = new ObservableCollection<VideoGroupViewModel>(groups);

            // A message appears only when data exists but the current filter hides all of it.
            if (groups.Count == 0 && _canonicalGroups.Count > 0)
            {
                if (isSearching)
                    LoadResultMessage = "No videos match your search.";
                else if (ShowDownloadedOnly)
                    LoadResultMessage = "No downloaded videos found.";
                else
                    LoadResultMessage = "";
            }
            else
            {
                LoadResultMessage = "";
            }
        });
    }

    /// <summary>
    /// Reads the video from the index rather than the list item, so playback uses the stored
    /// download state.
    /// </summary>
    public async Task PlayDownloadedAsync(long videoDbId)
    {
        // Ensure index is loaded and get the video.
        var video = await SecureStorageLocalVideoIndex.GetVideoAsync(videoDbId);
        if (video == null || string.IsNullOrWhiteSpace(video.DownloadVariant))
        {
            await Shell.Current.DisplayAlert("Not downloaded", "Download this video first.", "OK");
            return;
        }

        AppShellDataService.LastActiveVideoDbId = videoDbId;
        // The player page reads the current video from this shared field, so it is set before
        // navigating.
        AppShellDataService.CurrentVideo = new VideoViewModel
        {
            DrmVideo = video
        };

        await Shell.Current.GoToAsync("VideoPlayerPage");
    }

    /// <summary>
    /// Missing, blank or unreadable JSON all give an empty set, so no seminar starts expanded; the
    /// set ignores case when matching titles.
    /// </summary>
    private static HashSet<string> LoadExpanded()
    {
        try
        {
            var json = Preferences.Get(ExpandedKey, "");
            if (string.IsNullOrWhiteSpace(json))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(json) ?? new();

            return new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Warn(ex, "[Videos] Failed to load expanded state");
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Loaded once per view model and changed only through SetExpanded.
    /// </summary>
    private readonly HashSet<string> _expandedSeminars = LoadExpanded();

    internal bool GetExpanded(string? seminarTitle)
        => _expandedSeminars.Contains(seminarTitle ?? "");

    internal void SetExpanded(string? seminarTitle, bool expanded)
    {
        // A null title is stored as "", matching the key used for groups with no seminar title.
        seminarTitle ??= "";

        if (expanded)
            _expandedSeminars.Add(seminarTitle);
        else
            _expandedSeminars.Remove(seminarTitle);

        try
        {
            // The whole set is written on every toggle; a failed write is only logged and the
            // in-memory state still changes.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(_expandedSeminars.ToList());
            Preferences.Set(ExpandedKey, json);
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Warn(ex, "[Videos] Failed to save expanded state");
        }
    }
    
    public int DownloadedVideoCount
    {
        get => _downloadedVideoCount;
        set
        {
            _downloadedVideoCount = value;
            OnPropertyChanged(nameof(DownloadedVideoCount));
            // Both dependent properties are computed from the count, so they are raised whenever
            // it is set.
            OnPropertyChanged(nameof(DownloadLimitDisplay));
            OnPropertyChanged(nameof(IsAtDownloadLimit));
        }
    }

    // Display text for "Downloaded: X / 20"
    public string DownloadLimitDisplay => $"Downloaded: {DownloadedVideoCount} / {VideoDownloadService.MaxDownloadedVideos}";

    // True if user has reached or exceeded the cap
    public bool IsAtDownloadLimit => DownloadedVideoCount >= VideoDownloadService.MaxDownloadedVideos;

    public void RefreshDownloadedCount(int newCount)
    {
        DownloadedVideoCount = newCount;
    }

    /// <summary>
    /// Clears all user preferences stored on this page.
    /// </summary>
    public static void ResetUserPreferences()
    {
        // Only the downloaded-only toggle and the expanded seminars are removed.
        Preferences.Remove(PrefKey_ShowDownloadedOnly);
        Preferences.Remove(ExpandedKey);
    }

    private void DebounceRebuild()
    {
        // Each change cancels the previous delay, so typing "abc" quickly leaves only the delay
        // started after "c".
        _searchDebounceCts?.Cancel();
        _searchDebounceCts = new CancellationTokenSource();

        var token = _searchDebounceCts.Token;

        Task.Delay(SearchDebounceMilliseconds, token)
            .ContinueWith(_ =>
            {
                // ContinueWith runs even when the delay was cancelled, so the token is checked
                // before rebuilding.
                if (!token.IsCancellationRequested)
                    RebuildFilteredGroups();
            }, TaskScheduler.Default);
    }
}
