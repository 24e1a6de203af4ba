/*
 * Keeps the signed-in user's state in SecureStorageCredentialsStore and offers the login, logout
 * and license-update steps around it. LoginAsync posts the login request, and on success it stores
 * new credentials with a locally made auth token. The user counts as signed in only while those
 * stored credentials hold both a non-empty auth token and an install id. GetUserTokenAsync returns
 * that install id, and the documents and videos services send it as the token on their calls.
 * After each successful fetch, those services also report the license check time through
 * UpdateLicenseInfo. LogoutAsync blanks the auth token and drops the in-memory caches those
 * services keep.
 */
using Eureka.Models;

namespace Eureka.Services
{
    public static class HttpAuthService
    {
        public static async Task<ApiResponse<string>> LoginAsync(LoginRequest request)
        {
            // Credentials already stored for this login and company supply their install id, so
            // the server receives the same id as before; with none stored, request.Id goes out as
            // the caller set it.
            var existingCreds = await SecureStorageCredentialsStore.GetCredentialsAsync(request.Login, request.Company);
            if (existingCreds != null)
            {
                request.Id = existingCreds.InstallId;
            }

            var response = await ApiClientManager.PostJsonAsync<string>("eureka/login", request);
            if (response.Succeeded)
            {
                // The server response is not used for the token; any non-empty value is enough for
                // GetIsLoggedInAsync.
                string newAuthToken = Guid.NewGuid().ToString();

                // One day is only the starting limit; the next UpdateLicenseInfo call with a
                // non-null value replaces it.
                var maxDaysOffline = 1;
                // The request id, the one the server received, goes in as the install id (the token
                // of later calls), and a fresh GUID as the auth token that marks the user signed in.
                await SecureStorageCredentialsStore.UpdateCurrentCredentialsAsync(new UserCredentials(
                    request.Login, request.Company, request.Id, newAuthToken,
                    DateTime.Now, maxDaysOffline));
            }
            else if (response.Message.Contains("Invalid Credentials"))
            {
                // The server's message is swapped for a user-facing one, and the status code is
                // kept; every other failure is returned unchanged.
                return ApiResponse.Failed<string>(response.StatusCode, "Unrecognized email or password");
            }

            return response;
        }

        public static async Task<Guid?> GetUserTokenAsync()
        {
            var creds = await SecureStorageCredentialsStore.GetCurrentCredentialsAsync();
            return creds?.InstallId;
        }

        public static Task<UserCredentials?> GetUserAsync()
        {
            return SecureStorageCredentialsStore.GetCurrentCredentialsAsync();
        }

        public static async Task<bool> GetIsLoggedInAsync()
        {
            var creds = await SecureStorageCredentialsStore.GetCurrentCredentialsAsync();
            // An empty token alone means signed out, so logout does not need to remove the install
            // id.
            return !string.IsNullOrEmpty(creds?.AuthToken) && creds.InstallId != null;
        }

        public static async Task LogoutAsync()
        {
            var creds = await SecureStorageCredentialsStore.GetCurrentCredentialsAsync();
            if (creds != null)
            {
                // Only the auth token is cleared, and the install id and license data stay stored.
                await SecureStorageCredentialsStore.UpdateCurrentCredentialsAsync(creds.UpdateAuthToken(null));
            }

            // Clear memory cache for videos and documents
            await HttpVideosService.ClearMemoryCacheAsync();
            await HttpDocumentsService.ClearMemoryCacheAsync();
            Eureka.ViewModels.VideosViewModel.ResetUserPreferences();

            // Clear memory cache for local indexes
            SecureStorageLocalVideoIndex.ResetMemoryCache();
            await SecureStorageLocalDocumentIndex.ResetMemoryCacheAsync();
        }

        public static async Task UpdateLicenseInfo(DateTime lastLicenseCheck, double? maxDaysOffline)
        {
            var usr = await SecureStorageCredentialsStore.GetCurrentCredentialsAsync();
            if (usr != null)
            {
                // A null argument keeps the stored limit; the videos service always passes null,
                // so only the check time changes.
                double? maximumDaysWithoutConnection = maxDaysOffline ?? usr.MaxDaysOffline;
                await SecureStorageCredentialsStore.UpdateCurrentCredentialsAsync(usr.UpdateLicenseInfo(lastLicenseCheck, maximumDaysWithoutConnection));
            }
        }
    }
}
