/*
 * Fetches the signed-in user's video list from the API and keeps the last successful response in
 * memory for 30 minutes, guarded by a one-slot semaphore. A fresh fetch may open the update page
 * once per process when the server version differs, and it records the license check time.
 * ClearMemoryCacheAsync empties the cache, and logout calls it through HttpAuthService.
 */
using Eureka.Models;
using Eureka.Utils;
using System.Net;

namespace Eureka.Services
{
    public static class HttpVideosService
    {
        /// <summary>
        /// This flag is separate from the one in HttpDocumentsService, so each service can open the
        /// update page once.
        /// </summary>
        private static bool _isVersionChecked = false; 
        private static readonly int _platform;
        private static readonly string _version;

        // TTL and cache
        private static readonly TimeSpan VideosTtl = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Guards only the cached response and its time, and it is not held during the network
        /// call.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new(1, 1);
        private static DateTimeOffset? _lastSuccessUtc;
        private static ApiResponse<VideosResponse>? _lastSuccess;

        static HttpVideosService() 
        {
            _platform = (int)AppVersionHelper.GetCurrentPlatformEnum();
            _version = AppVersionHelper.GetPlatformVersion();
        }

        public static async Task<ApiResponse<VideosResponse>> GetVideosAsync(bool forceRefresh = false)
        {
            try
            {
                // Check memory cache first (unless force refresh)
                if (!forceRefresh)
                {
                    await _gate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // Example: a list cached at 10:00 is returned until 10:29:59; a call from
                        // 10:30 on fetches again.
                        if (_lastSuccess != null && _lastSuccessUtc != null &&
                            (DateTimeOffset.UtcNow - _lastSuccessUtc.Value) < VideosTtl)
                        {
                            return _lastSuccess;
                        }
                    }
                    finally
                    {
                        _gate.Release();
                    }
                }

                var usr = await HttpAuthService.GetUserTokenAsync();
                var request = new
                {
                    token = usr,
                    platform = _platform,
                };

                var response = await ApiClientManager.PostJsonAsync<VideosResponse>("eureka/GetDrmVideosByMobileUser", request);
                // Failed responses are returned without caching, so the next call tries the server
                // again.
                if (!response.Succeeded)
                    return response;

                if (!_isVersionChecked && (_version != response.Value.Version))
                {
                    _isVersionChecked = true;
                    //A new version is available
                    await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.GoToAsync("UpdatePage", false));
                }

                // Null keeps the stored offline limit, so a video fetch only updates the last
                // license check time.
                await HttpAuthService.UpdateLicenseInfo(DateTime.Now, null);

                // Reached only after the version check and license update, so an exception in
                // either leaves the old cache in place.
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    _lastSuccess = response;
                    _lastSuccessUtc = DateTimeOffset.UtcNow;
                }
                finally
                {
                    _gate.Release();
                }

                return response;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Error occurred in GetVideosAsync");
                // Exceptions become a 500 response and are never cached.
                return ApiResponse.FromException<VideosResponse>(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Clears the in-memory cache for videos.
        /// </summary>
        public static async Task ClearMemoryCacheAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                _lastSuccess = null;
                _lastSuccessUtc = null;
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
