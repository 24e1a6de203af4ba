/*
 * Sends GET and POST requests to the configured base URL and returns their results wrapped in
 * ApiResponse, with optional certificate pinning. Each request builds a fresh HttpClient through
 * GetNewClient, which first runs InitializeAsync behind a one-slot semaphore. With pinning on,
 * initialization counts as done only after EnsureCertificatePublicKey has fetched and decoded the
 * server key. While that fetch runs, initializingCert lets IsValidCertificate fall back to
 * standard TLS checks; later requests must present a certificate whose raw bytes equal the stored
 * key. A connectivity listener retries the fetch when internet returns, and requests that throw
 * are retried recursively.
 */
using Eureka.Config;
using Eureka.Models;
using static Eureka.Utils.AppLogger;
using Newtonsoft.Json;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Eureka.Services
{
    public static class ApiClientManager
    {
        /// <summary>
        /// Counts total attempts, the first included: a request that keeps throwing is tried three
        /// times before a network-error response is returned.
        /// </summary>
        private const int MAX_RETRIES = 3;
        /// <summary>
        /// Shared serializer that ParseJson uses for every response type that is neither string nor
        /// a value type.
        /// </summary>
        private static readonly JsonSerializer _jsonSerializer = JsonSerializer.CreateDefault();
        /// <summary>
        /// Decoded pinned bytes. They stay null until SetCertificatePublicKey decodes a fetched
        /// value, and are then compared byte for byte with the server certificate's RawData.
        /// </summary>
        private static byte[] _serverCertPublicKey;
        /// <summary>
        /// True only while EnsureCertificatePublicKey is fetching the key, because nothing is
        /// pinned yet to compare against.
        /// </summary>
        private static bool initializingCert;
        /// <summary>
        /// Once true, GetNewClient skips initialization and the connectivity handler stops trying
        /// to fetch the key.
        /// </summary>
        private static bool isInitialized = false;
        /// <summary>
        /// Serializes InitializeAsync so that concurrent first requests run initialization once;
        /// callers that waited find isInitialized already set and return.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        static ApiClientManager()
        {
            // Listen for re-connections, and try to refresh the cert if this is the case.
            Connectivity.ConnectivityChanged += OnConnectivityChanged;
        }

        /// <summary>
        /// As an async void event handler it has no caller to receive an exception, so every error
        /// is caught and logged here.
        /// </summary>
        private static async void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            try
            {
                // If network connection has been re-established and we're not initialized, try to re-initialize
                if (e.NetworkAccess == NetworkAccess.Internet && !isInitialized)
                {
                    // This fetch runs outside the gate and does not set isInitialized. The next
                    // request's InitializeAsync then finds the stored key and marks initialization
                    // done without fetching again.
                    await EnsureCertificatePublicKey();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private static async Task InitializeAsync()
        {
            await _gate.WaitAsync();
            try
            {
                // Checked again after the gate is acquired, so a caller that waited while another
                // initialized returns without refetching.
                if (isInitialized) return;

                Logger.Debug("Initializing API client manager");

                // Without internet the key fetch is skipped. EnsureCertificatePublicKey also
                // catches its own errors; with pinning on, the flag below is set only once a key
                // is held, so a later request (or a reconnection) fetches it again.
                if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
                {
                    await EnsureCertificatePublicKey();
                }

                Logger.Debug("API client manager initialized");
                // With pinning off this is always true, even offline. With pinning on it stays
                // false until a key is decoded, so GetNewClient throws and the request counts a
                // failed attempt.
                isInitialized = !AppConfig.EnableCertificatePinning || _serverCertPublicKey != null;
            }
            finally
            {
                _gate.Release();
            }
        }

        public static async Task<ApiResponse<TResponse>> GetJsonAsync<TResponse>(string requestUri)
            => await GetJsonAsyncRecursive<TResponse>(requestUri, MAX_RETRIES);

        /// <summary>
        /// Only exceptions trigger a retry; an error status is returned as a failure at once.
        /// Trace: an attempt throws at 3 and again at 2, and at 1 the network-error failure is
        /// returned.
        /// </summary>
        private static async Task<ApiResponse<TResponse>> GetJsonAsyncRecursive<TResponse>(string requestUri, int remainingAttempts)
        {
            try
            {
                // GetNewClient throws when initialization failed; that lands in the catch below
                // and uses up an attempt.
                var response = await (await GetNewClient()).GetAsync(requestUri);

                if (!response.IsSuccessStatusCode)
                {
                    string errorMessage = await response.Content.ReadAsStringAsync();
                    Logger.Warn($"GET request was not successful. {response.StatusCode}: {errorMessage}");
                    // On 404 the body text is replaced by the last URI segment so the message
                    // names the endpoint. For example, "api/docs/List" gives "List".
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        errorMessage = GetEndpointName(requestUri);
                    }
                    return ApiResponse.Failed<TResponse>(response.StatusCode, errorMessage);
                }

                return await ParseResponseContent<TResponse>(response);
            }
            catch (Exception x)
            {
                Logger.Warn(x, "Error occurred during GET");

                if (remainingAttempts <= 1)
                {
                    // A null status code marks a failure where no HTTP response arrived.
                    return ApiResponse.Failed<TResponse>(null, "Network Error: " + x.Message);
                }
                else
                {
                    Logger.Debug($"Retrying GET. Remaining attempts: {remainingAttempts - 1}");
                    return await GetJsonAsyncRecursive<TResponse>(requestUri, remainingAttempts - 1);
                }
            }
        }

        public static async Task<ApiResponse<TResponse>> PostJsonAsync<TResponse>(string requestUri, object body)
            => await PostJsonAsyncRecursive<TResponse>(requestUri, body, MAX_RETRIES);

        private static async Task<ApiResponse<TResponse>> PostJsonAsyncRecursive<TResponse>(string requestUri, object body, int remainingAttempts)
        {
            try
            {
                // The body is serialized with Newtonsoft's default settings; a null body becomes
                // the JSON text null.
                string json = JsonConvert.SerializeObject(body);

                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await (await GetNewClient()).PostAsync(requestUri, content);

                if (!response.IsSuccessStatusCode)
                {
                    string errorMessage = await response.Content.ReadAsStringAsync();
                    Logger.Warn($"POST request was not successful. {response.StatusCode}: {errorMessage}");
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        errorMessage = GetEndpointName(requestUri);
                    }
                    return ApiResponse.Failed<TResponse>(response.StatusCode, errorMessage);
                }

                return await ParseResponseContent<TResponse>(response);
            }
            catch (Exception x)
            {
                Logger.Warn("Error occurred during POST", x);

                if (remainingAttempts <= 1)
                {
                    return ApiResponse.Failed<TResponse>(null, "Network Error: " + x.Message);
                }
                else
                {
                    Logger.Debug($"Retrying POST. Remaining attempts: {remainingAttempts - 1}");
                    return await PostJsonAsyncRecursive<TResponse>(requestUri, body, remainingAttempts - 1);
                }
            }
        }

        /// <summary>
        /// Return a new HttpClient.
        /// </summary>
        /// <returns>A new HttpClient instance.</returns>
        private static async Task<HttpClient> GetNewClient()
        {
            // Check try to initialize if not already.
            if (!isInitialized) await InitializeAsync();

            // Check init again, since we might failed on retry. This should bubble-up the error in a way.
            if (!isInitialized) throw new Exception("ApiClientManager not initialized successfully.");

            // Each call gets a new handler from GetNewClientHandler, so the validation callback
            // always reflects the current pinning setting.
            return new HttpClient(handler: GetNewClientHandler())
            {
                BaseAddress = AppConfig.BaseUrl,
                Timeout = TimeSpan.FromSeconds(120) // hard-coded for the time being
            };
        }

        private static async Task EnsureCertificatePublicKey()
        {
            // Without pinning no key is needed. _serverCertPublicKey stays null, and
            // InitializeAsync accepts that.
            if (!AppConfig.EnableCertificatePinning)
            {
                Logger.Debug("Certificate pinning is disabled for this environment; skipping public key retrieval.");
                return;
            }

            if (_serverCertPublicKey == null)
            {
                // Set before the request because IsValidCertificate runs during this call's TLS
                // handshake. Without it, the certificate would be compared with a key that is not
                // held yet.
                initializingCert = true;
                Logger.Info("Retrieving server certificate public key.");

                try
                {
                    var httpClient = new HttpClient(handler: GetNewClientHandler())
                    {
                        BaseAddress = AppConfig.BaseUrl,
                        Timeout = TimeSpan.FromSeconds(120)
                    };

                    var response = await httpClient.GetAsync($"eureka/GetCertificate");

                    // A non-success status is dropped without a log or alert. The key stays null,
                    // so a later request or reconnection tries again.
                    if (response.IsSuccessStatusCode)
                    {
                        // With TResponse as string the raw body text comes back without JSON
                        // decoding, so a JSON-encoded string still carries its quotes.
                        var result = await ParseResponseContent<string>(response);

                        if (result.Value != null)
                        {
                            // Trim any remaining quotes
                            SetCertificatePublicKey(result.Value?.Trim('"'));
                        }
                        else
                        {
                            var errorStr = "Failed to retrieve server certificate public key: " + result.Message;
                            Logger.Warn(errorStr);
                        }
                    }
                }
                catch (Exception x)
                {
                    // Request and parse failures raise a user alert; DisplayAlert is marshalled to
                    // the main thread because it shows UI. The key stays null.
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        Shell.Current.DisplayAlert("Network Error", "Unable to retrieve certificate from server. Please contact support if issue persists.", "OK");
                    });
                    Logger.Error(x);
                }
                finally
                {
                    // Cleared in finally so that a failed fetch does not leave later handshakes on
                    // the relaxed check.
                    initializingCert = false;
                }
            }
        }

        /// <summary>
        /// Without pinning no callback is attached, so the platform's default certificate
        /// validation applies.
        /// </summary>
        private static HttpClientHandler GetNewClientHandler()
        {
            var handler = new HttpClientHandler();
            if (AppConfig.EnableCertificatePinning)
            {
                handler.ServerCertificateCustomValidationCallback = IsValidCertificate;
            }
            return handler;
        }

        /// <summary>
        /// Invalid Base64 is logged and swallowed, which leaves the key null. InitializeAsync then
        /// keeps isInitialized false, and a later request refetches.
        /// </summary>
        private static void SetCertificatePublicKey(string base64PublicKey)
        {
            try
            {
                if (base64PublicKey != null)
                {
                    _serverCertPublicKey = Convert.FromBase64String(base64PublicKey);
                }

                Logger.Info("Decoded and initialized server certificate public key");
            }
            catch (Exception x)
            {
                Logger.Error(x, "Failed to decode server certificate public key");
            }
        }

        /// <summary>
        /// Chooses how to read the body from TResponse: string returns the text as is, a value type
        /// converts the text with Convert.ChangeType ("42" becomes int 42), and anything else is
        /// deserialized as JSON. A conversion error throws into the caller's catch and counts as a
        /// failed attempt.
        /// </summary>
        private static async Task<ApiResponse<TResponse>> ParseResponseContent<TResponse>(HttpResponseMessage response)
        {
            var respType = typeof(TResponse);
            if (respType == typeof(string))
            {
                return ApiResponse.Succeeded<TResponse>((TResponse)(object)await response.Content.ReadAsStringAsync(), response.StatusCode);
            }
            else if (respType.IsValueType)
            {
                return ApiResponse.Succeeded<TResponse>((TResponse)Convert.ChangeType(await response.Content.ReadAsStringAsync(), respType), response.StatusCode);
            }
            else
            {
                return ApiResponse.Succeeded<TResponse>(await ParseJson<TResponse>(response), response.StatusCode);
            }
        }

        /// <summary>
        /// Deserializes straight from the response stream instead of reading the whole body into a
        /// string first.
        /// </summary>
        private static async Task<TResponse> ParseJson<TResponse>(HttpResponseMessage response)
        {
            await using var responseStream = await response.Content.ReadAsStreamAsync();
            using var textReader = new StreamReader(responseStream);
            await using JsonTextReader jsonReader = new JsonTextReader(textReader);
            return _jsonSerializer.Deserialize<TResponse>(jsonReader);
        }

        /// <summary>
        /// Validation callback for pinned clients. It rejects any chain with an untrusted root and
        /// accepts standard checks while the key is being fetched. Otherwise the certificate's
        /// whole RawData, not only its public key, must equal the stored bytes.
        /// </summary>
        private static bool IsValidCertificate(
            HttpRequestMessage request,
            X509Certificate2? certificate,
            X509Chain? certificateChain,
            SslPolicyErrors policy)
        {
            // GetNewClientHandler attaches this callback only when pinning is on. This branch runs
            // only if the setting reads false here after the handler was built.
            if (!AppConfig.EnableCertificatePinning)
            {
                if (policy == SslPolicyErrors.None)
                {
                    return true;
                }

                Logger.Warn($"TLS validation failed with errors: {policy}");
                return false;
            }

            // Checked before initializingCert, so an untrusted root is rejected even during the
            // key fetch.
            if (certificateChain != null && certificateChain.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.UntrustedRoot))
            {
                Logger.Warn("Found untrusted root certificate in certificate chain.");
                return false;
            }

            if (initializingCert)
            {
                return policy == SslPolicyErrors.None; // We can't compare to the pinned certificate when initializing because we don't yet have it locally.
            }

            // The byte-for-byte comparison means any change to the served certificate fails this
            // check against the stored key.
            var matches = _serverCertPublicKey.SequenceEqual(certificate.RawData);

            if (!matches)
            {
                Logger.Warn("Server certificate did not match pinned certificate.");
            }

            return matches;
        }

        /// <summary>
        /// A null uri yields "unknown"; otherwise the text after the last slash, which is empty for
        /// a uri ending in '/'.
        /// </summary>
        private static string GetEndpointName(string uri) => uri?.Split('/')?.LastOrDefault() ?? "unknown";
    }
}
