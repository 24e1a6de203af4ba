/*
 * Fetches the signed-in user's documents list and cache-less per-document data (download and
 * annotation URLs, print counts, printer checks, print records, feedback) from the API, each call
 * carrying the install id from HttpAuthService. GetDocumentsAsync keeps the last successful list
 * in memory for 15 minutes behind a one-slot semaphore. After a fresh fetch it may open the update
 * page and stores the license check time with the smallest offline limit found. Apart from
 * ClearMemoryCacheAsync, every method catches exceptions, logs them, and returns a failed
 * ApiResponse instead of throwing.
 */
using Eureka.Models;
using Eureka.Utils;
using System.Net;

namespace Eureka.Services
{
    public static class HttpDocumentsService
    {
        /// <summary>
        /// Set once and never reset, so the update page opens at most once per process; it is read
        /// and written outside the semaphore.
        /// </summary>
        private static bool _isVersionChecked = false;
        private static readonly int _platform;
        private static readonly string _version;

        // TTL and cache (15 minutes for documents)
        private static readonly TimeSpan DocumentsTtl = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Guards only the two cache fields; it is released before the network call, so two
        /// concurrent cache misses can both fetch.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new(1, 1);
        private static DateTimeOffset? _lastSuccessUtc;
        private static ApiResponse<DocumentsResponse>? _lastSuccess;

        /// <summary>
        /// Runs once before first use and fixes the platform number and version sent with every
        /// request.
        /// </summary>
        static HttpDocumentsService()
        {
            _platform = (int)AppVersionHelper.GetCurrentPlatformEnum();
            _version = AppVersionHelper.GetPlatformVersion();
        }

        public static async Task<ApiResponse<DocumentsResponse>> GetDocumentsAsync(bool forceRefresh = false)
        {
            try
            {
                // Check memory cache first (unless force refresh)
                if (!forceRefresh)
                {
                    // The cache hit and its timestamp are read under the lock so a concurrent
                    // clear or write cannot be seen half done.
                    await _gate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // Example: a list cached at 10:00 is returned at 10:14:59, while a call at
                        // 10:15 or later fetches again.
                        if (_lastSuccess != null && _lastSuccessUtc != null &&
                            (DateTimeOffset.UtcNow - _lastSuccessUtc.Value) < DocumentsTtl)
                        {
                            return _lastSuccess;
                        }
                    }
                    finally
                    {
                        _gate.Release();
                    }
                }

                // A null token is still sent when no credentials are stored, and the server
                // decides the result.
                var usr = await HttpAuthService.GetUserTokenAsync();
                var request = new
                {
                    token = usr,
                    platform = _platform,
                };

                var response = await ApiClientManager.PostJsonAsync<DocumentsResponse>("eureka/GetDrmContentByMobileUserV2", request);
                // Failures return before the cache write, so they are never cached and the next
                // call retries.
                if (!response.Succeeded)
                    return response;

                // Expiration is set per document; the smallest value across all documents is used
                // as the single offline limit.
                double? smallestMaxDaysOffline = response.Value.Content.Any()
                    ? response.Value.Content.Min(d => d.MaxDaysOffline)
                    : (double?)null;

                // Any mismatch, not only a newer server version, opens the update page, and the
                // list is still cached and returned.
                if (!_isVersionChecked && (_version != response.Value.Version))
                {
                    // The flag is set before navigating so a concurrent fetch does not push a
                    // second update page.
                    _isVersionChecked = true;
                    //A new version is available
                    await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.GoToAsync("UpdatePage", false));
                }

                // Min over double? skips nulls, so content [3, null, 1] gives 1, while empty or
                // all-null content gives null and keeps the stored limit.
                await HttpAuthService.UpdateLicenseInfo(DateTime.Now, smallestMaxDaysOffline);

                // The cache is written only after the license update succeeds; an exception there
                // skips caching.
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
                AppLogger.Logger.Error(ex, "Error occurred in GetDocumentsAsync");
                // Exceptions become a 500 response, which is not cached.
                return ApiResponse.FromException<DocumentsResponse>(ex, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// The three URL calls differ only in endpoint and share GetUrlAsync for the request shape
        /// and quote trimming.
        /// </summary>
        public static Task<ApiResponse<string>> GetDocumentUrlAsync(Guid contentId) =>
            GetUrlAsync(contentId, "eureka/GetDrmDownloadUrl");
        public static Task<ApiResponse<string>> GetAnnotationsUrlAsync(Guid contentId) =>
            GetUrlAsync(contentId, "eureka/GetAnnotationDownloadURL");
        public static Task<ApiResponse<string>> GetAnnotationsUploadUrlAsync(Guid contentId) =>
            GetUrlAsync(contentId, "eureka/GetAnnotationUploadURL");

        public static Task<ApiResponse<int>> GetCopiesPrintedAsync(Guid contentId) =>
            GetPrintedCountAsync("eureka/GetCopiesPrintedCount", contentId);
        public static Task<ApiResponse<int>> GetPagesPrintedAsync(Guid contentId) =>
            GetPrintedCountAsync("eureka/GetPrintedPageCount", contentId);

        /// <summary>
        /// These endpoints take userInstallID and licenseID as field names, not the token and
        /// licenseId used by GetUrlAsync.
        /// </summary>
        private static async Task<ApiResponse<int>> GetPrintedCountAsync(string apiPath, Guid contentId)
        {
            try
            {
                var usr = await HttpAuthService.GetUserTokenAsync();
                var request = new
                {
                    userInstallID = usr,
                    licenseID = contentId
                };

                return await ApiClientManager.PostJsonAsync<int>(apiPath, request);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, $"Failed to call {apiPath} for contentId: {contentId}");
                return ApiResponse.Failed<int>(message: ex.Message);
            }
        }

        /// <summary>
        /// Pages 3 to 7 go out as "3-7" with pageCount 5; if either page is null, .Value throws,
        /// and the catch returns a failed response.
        /// </summary>
        public static async Task<ApiResponse<string>> UpdatePagesPrinted(Guid contentId, IPrintResponse printResponse)
        {
            try
            {
                var usr = await HttpAuthService.GetUserTokenAsync();
                var request = new
                {
                    userInstallID = usr,
                    licenseID = contentId,
                    pages = $"{printResponse.StartPage}-{printResponse.EndPage}",
                    pageCount = (printResponse.EndPage - printResponse.StartPage + 1).Value,
                    userPlatform = DeviceInfo.Platform.ToString(),
                    printerDescription = printResponse.PrinterDescription,
                    printerDriver = printResponse.PrinterDriver,
                    printerName = printResponse.PrinterName,
                    printerPort = printResponse.PrinterPort
                };

                return await ApiClientManager.PostJsonAsync<string>("eureka/RecordPrintJob", request);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Error updating pages printed for contentId: {0}", contentId);
                return ApiResponse.Failed<string>(message: ex.Message);
            }
        }

        /// <summary>
        /// Only the install id, the device platform and the printer fields are sent; no content id
        /// is part of the request.
        /// </summary>
        public static async Task<ApiResponse<IsPrinterAllowedResponse>> IsPrinterAllowedAsync(IIsPrinterAllowedRequest request)
        {
            try
            {
                var usr = await HttpAuthService.GetUserTokenAsync();
                var req = new
                {
                    userInstallID = usr,
                    userPlatform = DeviceInfo.Platform.ToString(),
                    printerDescription = request.PrinterDescription,
                    printerDriver = request.PrinterDriver,
                    printerName = request.PrinterName,
                    printerPort = request.PrinterPort
                };
                return await ApiClientManager.PostJsonAsync<IsPrinterAllowedResponse>("eureka/ValidatePrinter", req);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Error checking printer allowance");
                return ApiResponse.Failed<IsPrinterAllowedResponse>(message: ex.Message);
            }
        }

        /// <summary>
        /// Each feedback item becomes one array element carrying the same token, and an empty list
        /// posts an empty array.
        /// </summary>
        public static async Task<ApiResponse<string>> SubmitDocumentFeedback(List<DocumentFeedbackItem> feedback)
        {
            try
            {
                var usr = await HttpAuthService.GetUserTokenAsync();
                var request = feedback.Select(f=>new
                {
                    token = usr,   
                    documentId = f.ContentId,
                    docPage = f.PageNumber,
                    feedback = f.Feedback
                }).ToList();

                return await ApiClientManager.PostJsonAsync<string>("eureka/RecordFeedback", request);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Error submitting document feedback");
                return ApiResponse.Failed<string>(message: ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other calls, this request also sends the app version with the platform.
        /// </summary>
        private static async Task<ApiResponse<string>> GetUrlAsync(Guid contentId, string apiPath)
        {
            try
            {
                var usr = await HttpAuthService.GetUserTokenAsync();
                var request = new { token = usr, licenseId = contentId, platform = _platform, appVersion = _version };

                var response = await ApiClientManager.PostJsonAsync<string>(apiPath, request);
                if (response.Succeeded)
                {
                    // A string body arriving with surrounding double quotes, such as "\"abc\"",
                    // becomes abc; a null value stays null, and the status is reset to OK.
                    response = ApiResponse.Succeeded(response.Value?.Trim('"'), HttpStatusCode.OK);
                }

                return response;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, $"Failed to fetch URL from '{apiPath}' for contentId: {contentId}");
                return ApiResponse.Failed<string>(message: ex.Message);
            }
        }

        /// <summary>
        /// Clears the in-memory cache for documents.
        /// </summary>
        public static async Task ClearMemoryCacheAsync()
        {
            // Only the list cache is cleared; the version-check flag and the static platform data
            // keep their values.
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
