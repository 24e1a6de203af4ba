/*
 * Enforces a limit on time spent offline. While the device lacks internet access, a repeating
 * dispatcher timer compares the time since the user's last license check with their allowed
 * offline days. Once that limit is passed, it pushes a LicenseCheckRequiredPage modal. The timer
 * runs while its CancellationTokenSource is uncancelled; expiry, an error or Stop cancel it. When
 * internet returns, the connectivity handler pops the modal and calls Start, which creates a fresh
 * source and timer.
 */
using Eureka.Utils;
using Eureka.Views;

namespace Eureka.Services;

internal static class TimerLicenseCheckService
{
    static readonly int _pollTimeInSeconds = Constants.LicenseCheckTimerValue;
    /// <summary>
    /// Used when there is no user or no MaxDaysOffline value.
    /// </summary>
    const double DefaultMaxDaysOffline = 5;

    static CancellationTokenSource _cts;
    /// <summary>
    /// Set while the modal is shown so repeated ticks never push it twice.
    /// </summary>
    static LicenseCheckRequiredPage _currentPopup;

    static bool _isStarted;

    public static void Start()
    {
        if (_pollTimeInSeconds <= 0)
        {
            return;
        }

        // A source cancelled by an expired or failed check means the old timer is stopping, so the
        // state is reset and a new timer is created below.
        if (_cts?.IsCancellationRequested == true)
        {
            _cts.Dispose();
            _cts = null;

            _isStarted = false;
        }

        if (_isStarted)
            return;

        // Monitor for connectivity changes
        Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        // Removing first keeps the handler attached at most once across repeated Start calls.
        Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

        _cts = new();

        var tick = CreateTimerTick(_cts.Token);

        tick.Invoke();
        Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(_pollTimeInSeconds), tick);

        _isStarted = true;
    }

    public static void Stop()
    {
        // The running timer sees the cancelled token on its next tick and returns false, which
        // stops it.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;

        _isStarted = false;
    }

    static void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
    {
        // There is connectivity. Check for modal to dismiss.
        if (Connectivity.NetworkAccess == NetworkAccess.Internet)
        {
            AppLogger.Logger.Info("User has connected to internet. Checking for modal to dismiss...");
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // Get modal stack
                    var modalStack = Shell.Current.Navigation.ModalStack;

                    // A LicenseCheckRequiredPage is popped only when it is on top of the modal
                    // stack; any other top modal is left alone.
                    if (modalStack.Count > 0 && modalStack.Last() is LicenseCheckRequiredPage)
                    {
                        AppLogger.Logger.Info("Dismissing LicenseCheckRequiredPage modal.");
                        AppLogger.Logger.Debug($"Modal stack count: {modalStack.Count}");
                        foreach (var modal in modalStack)
                        {
                            AppLogger.Logger.Debug("Modal: " + modal.GetType().Name);
                        }
                        await Shell.Current.Navigation.PopModalAsync();
                        // Clearing this lets a later expiry push a new modal. The following Start
                        // restarts checking, because the timer was cancelled when the modal was
                        // shown.
                        _currentPopup = null;

                        // Restart license check timer
                        Start();
                    }
                    else
                    {
                        AppLogger.Logger.Debug("No LicenseCheckRequiredPage modal was present to dismiss.");
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Logger.Error(ex, "Error during connectivity recovery");
                }
            });
        }
    }

    static Func<bool> CreateTimerTick(CancellationToken cancellationToken)
    {
        // Each tick holds the token current at its creation, so a newer source never revives an
        // older timer.
        return new Func<bool>(() =>
        {
            // Stop checking once the Cancel() has been invoked
            if (cancellationToken.IsCancellationRequested)
                return false;

            // Run this asynchronously, so that it does not block the UI.
            _ = CheckLicenseAndNotifyAsync(cancellationToken);

            return true;
        });
    }

    static async Task CheckLicenseAndNotifyAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Devices with internet access skip the check; only the offline branch can show the
            // modal.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                var user = await HttpAuthService.GetUserAsync();
                var maxDays = user?.MaxDaysOffline ?? DefaultMaxDaysOffline;
                // With no user, the last check defaults to now, so elapsed is about zero and no
                // modal is shown.
                var lastCheck = user?.LastLicenseCheck ?? DateTime.Now;
                var elapsed = DateTime.Now - lastCheck;
                var limit = TimeSpan.FromDays(maxDays);

                // For example, MaxDaysOffline 5 and a last check 6 days ago give elapsed 6 days >
                // 5 days, so the modal is pushed.
                if (elapsed > limit)
                {
                    AppLogger.Logger.Info(
                        $"License check needed. Last check {elapsed.TotalDays:F5} days ago " +
                        $"vs. allowed {limit.TotalDays:F5}");

                    // Show the modal
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        // Check to see if the modal is already shown.
                        if (_currentPopup != null)
                        {
                            AppLogger.Logger.Debug("Modal already shown, skipping push {0}", _currentPopup);
                            return;
                        }

                        AppLogger.Logger.Debug("Pushing Modal");

                        _currentPopup = new LicenseCheckRequiredPage();

                        await Shell.Current.Navigation.PushModalAsync(_currentPopup);
                    });

                    // Cancel the timer task (no need to check further)
                    _cts?.Cancel();
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure cancels the timer and shows an alert with the exception type and
            // message.
            AppLogger.Logger.Error(ex, "Error while checking license info.");

            // Cancel the task.
            _cts?.Cancel();

            // Show popup with the message likely asking the user to re-signin
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // The throw after the alert faults the main-thread call and with it the task
                // returned by this method.
                await Shell.Current.DisplayAlert(
                    "",
                    "An error occurred verifying your licensing info. Eureka will close.\n\n" +
                    $"[{ex.GetType().FullName}] {ex.Message}",
                    "OK");

                // Force a re-throw to assure stack trace referenced in error report
                throw new Exception("Licensing check failed", ex);
            });
        }
    }
}
