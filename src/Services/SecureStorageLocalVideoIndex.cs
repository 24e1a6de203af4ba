/*
 * Keeps a per-install index of DrmVideo entries keyed by VideoDbId, stored as JSON in
 * SecureStorage under a key scoped by the current credentials' InstallId. Every public method goes
 * through GetIndex. GetIndex loads the index lazily into a static dictionary and reloads it when
 * the install id changes. Edits change only that in-memory dictionary until SaveAsync writes it
 * back.
 */
using Eureka.Models;
using Newtonsoft.Json;

namespace Eureka.Services;

public static class SecureStorageLocalVideoIndex
{
    const string KeyPrefix = nameof(SecureStorageLocalVideoIndex) + ".Index";

    /// <summary>
    /// For example, an install id g gives the key SecureStorageLocalVideoIndex.Index.g, so each
    /// install's index is stored under its own key.
    /// </summary>
    static string GetScopedKey(Guid installId) => $"{KeyPrefix}.{installId}";

    static Dictionary<long, DrmVideo> _byVideoDbId;
    static Guid? _cachedForInstallId;

    /// <summary>
    /// Makes the next access reload from SecureStorage, dropping any unsaved edits.
    /// </summary>
    public static void ResetMemoryCache()
    {
        _byVideoDbId = null;
        _cachedForInstallId = null;
    }

    public static async Task<List<DrmVideo>> GetVideosAsync() =>
        (await GetIndex()).Values.ToList();

    public static async Task<DrmVideo> GetVideoAsync(long videoDbId)
    {
        var videos = await GetIndex();
        videos.TryGetValue(videoDbId, out var video);
        return video;
    }

    public static async Task AddOrUpdateAsync(DrmVideo video)
    {
        var videos = await GetIndex();
        // Replaces any entry with the same VideoDbId; nothing is persisted until SaveAsync runs.
        videos[video.VideoDbId] = video;
    }

    public static async Task RemoveAsync(long videoDbId, bool save = false)
    {
        var videos = await GetIndex();
        videos.Remove(videoDbId);
        // With the default save = false, the removal stays in memory only.
        if (save)
            await SaveAsync();
    }

    public static async Task SaveAsync()
    {
        // The current install's index: loaded first when nothing (or another install's) is cached,
        // so a save never writes an empty or foreign index over it.
        var videos = await GetIndex();
        var json = JsonConvert.SerializeObject(videos);
        UserCredentials user = await SecureStorageCredentialsStore.GetCurrentCredentialsAsync();
        var scopedKey = GetScopedKey(user?.InstallId ?? Guid.Empty);
        await SecureStorage.SetAsync(scopedKey, json);
    }

    /// <summary>
    /// Counts videos that have download metadata (i.e. saved in index).
    /// Works offline — reads only from SecureStorage.
    /// </summary>
    public static async Task<int> GetDownloadedCountAsync()
    {
        var index = await GetIndex();
        // Entries whose DownloadVariant is null, empty or whitespace are not counted.
        return index.Values.Count(v => !string.IsNullOrWhiteSpace(v.DownloadVariant));
    }

    static async Task<Dictionary<long, DrmVideo>> GetIndex()
    {
        var currentCredentials = await SecureStorageCredentialsStore.GetCurrentCredentialsAsync();
        var currentInstallId = currentCredentials?.InstallId ?? Guid.Empty;

        // When the install id changes, the cached dictionary is discarded, including edits not yet
        // saved, before the new install's index is loaded.
        if (_byVideoDbId != null && _cachedForInstallId != currentInstallId)
        {
            _byVideoDbId = null;
            _cachedForInstallId = null;
        }

        if (_byVideoDbId == null)
        {
            _byVideoDbId = await LoadIndex(currentInstallId);
            _cachedForInstallId = currentInstallId;
        }

        return _byVideoDbId;
    }

    static async Task<Dictionary<long, DrmVideo>> LoadIndex(Guid installId)
    {
        var scopedKey = GetScopedKey(installId);
        var existingJson = await SecureStorage.GetAsync(scopedKey);
        // A stored value that deserializes to null also yields an empty index.
        if (!string.IsNullOrWhiteSpace(existingJson))
            return JsonConvert.DeserializeObject<Dictionary<long, DrmVideo>>(existingJson) ?? new();

        // Clean up any old unscoped key from before multi-user support
        SecureStorage.Remove(KeyPrefix);
        return new();
    }
}
