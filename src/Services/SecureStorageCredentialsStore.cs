/*
 * Stores user credentials as JSON in MAUI SecureStorage under a fixed current-user key and under a
 * per-user key built from email and company. The current user's credentials are also cached in a
 * static field. A single-slot semaphore serializes reads and updates of the current entry, while
 * GetCredentialsAsync and ClearCredentials do not take it.
 */
using System.Threading;
using System.Threading.Tasks;
using System;

using Newtonsoft.Json;

namespace Eureka.Services;

public static class SecureStorageCredentialsStore
{
    private const string CurrentUserKey = "CurrentUserCredentials";
    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static UserCredentials _currentUserCredentials;

    public static async Task<UserCredentials> GetCurrentCredentialsAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Storage is read only while the cache is null. If nothing is stored, the cache stays
            // null, so the next call reads storage again.
            if (_currentUserCredentials == null)
            {
                var userCredentialsJson = await Microsoft.Maui.Storage.SecureStorage.GetAsync(CurrentUserKey);
                if (!string.IsNullOrWhiteSpace(userCredentialsJson))
                    _currentUserCredentials = JsonConvert.DeserializeObject<UserCredentials>(userCredentialsJson);
            }

            return _currentUserCredentials;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Reads the per-user key directly, bypassing both the cache and the gate. It returns null when
    /// no entry exists.
    /// </summary>
    public static async Task<UserCredentials> GetCredentialsAsync(string email, int? company)
    {
        string key = GetUserKey(email, company);
        var userCredentialsJson = await Microsoft.Maui.Storage.SecureStorage.GetAsync(key);
        return !string.IsNullOrWhiteSpace(userCredentialsJson)
            ? JsonConvert.DeserializeObject<UserCredentials>(userCredentialsJson)
            : null;
    }

    public static async Task UpdateCurrentCredentialsAsync(UserCredentials credentials)
    {
        if (credentials == null)
            throw new ArgumentNullException(nameof(credentials));

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var userCredentialsJson = JsonConvert.SerializeObject(credentials);
            await Microsoft.Maui.Storage.SecureStorage.SetAsync(CurrentUserKey, userCredentialsJson);
            // The same JSON is written under the per-user key, so that GetCredentialsAsync can
            // later find these credentials by email and company.
            await Microsoft.Maui.Storage.SecureStorage.SetAsync(GetUserKey(credentials.Email, credentials.CompanyId),
                userCredentialsJson);
            _currentUserCredentials = credentials;
        }
        finally
        {
            _gate.Release();
        }
    }


    public static void ClearCredentials()
    {
        // RemoveAll deletes every SecureStorage entry of the app, not only the credential keys.
        Microsoft.Maui.Storage.SecureStorage.RemoveAll();
        _currentUserCredentials = null;
    }

    private static string GetUserKey(string email, int? company)
    {
        // For example, email "x" with company 7 gives "UserCredentials-x-7". A null company gives
        // "UserCredentials-x-".
        return $"UserCredentials-{email}-{company}";
    }
}
