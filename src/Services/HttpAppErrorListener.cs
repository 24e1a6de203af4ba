/*
 * Sends the details of an exception to the server's RecordCrashReport endpoint, unless the device
 * is offline. The payload holds the platform name, the exception type, the message, the full
 * ToString text and the stack trace.
 */
using Eureka.Utils;

namespace Eureka.Services
{
    public static class HttpAppErrorListener
    {
        public static async Task OnError(Exception ex)
        {
            if (ConnectivityOfflineAware.IsOffline)
            {
                AppLogger.Logger.Info("Skipping upload of error info because user is offline.");
                return;
            }

            AppLogger.Logger.Info("Calling RecordCrashReport");
            var model = new
            {
                Caller = Microsoft.Maui.Devices.DeviceInfo.Platform.ToString(),
                ExceptionType = ex.GetType().FullName,
                ExceptionMessage = ex.Message,
                Exception = ex.ToString(),
                StackTrace = ex.StackTrace
            };
            // The response is ignored. Exceptions from the post are not caught here and reach the
            // caller.
            await ApiClientManager.PostJsonAsync<string>("eureka/RecordCrashReport", model);
        }
    }
}
