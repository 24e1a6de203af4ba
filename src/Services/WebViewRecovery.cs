using System;

namespace Eureka.Services;

// Cross-platform event that tells the runtime WebView to reload when the current
// renderer process is being recycled (or otherwise lost).
public static class WebViewRecovery
{
    /// <summary>True if a reload is still outstanding from a recent process-gone event.</summary>
    public static volatile bool NeedsReload;

    /// <summary>UTC time at which the app was last sent to the background.</summary>
    public static DateTime? LastBackgroundedUtc { get; set; }

    public static void SetNavigatingAway(bool value)
    {
        _navigatingAway = value;
    }

    public static bool IsNavigatingAway => _navigatingAway;

    private static bool _navigatingAway;

    /// <summary>
    /// Fired every time a reload of the WebView is wanted.
    /// </summary>
    public static event Action? ReloadRequested;

    /// <summary>
    /// UTC time of the most recent RequestReload() call.
    /// </summary>
    public static DateTime? LastRequestUtc { get; private set; }

    /// <summary>
    /// Sets the pending flag before raising the event, so a handler that runs now or on the next
    /// foreground sees NeedsReload already true.
    /// </summary>
    public static void RequestReload()
    {
        NeedsReload = true;
        LastRequestUtc = DateTime.UtcNow;
        ReloadRequested?.Invoke();
    }

    /// <summary>Convenience helper for the lifecycle foreground path: only reload if needed.</summary>
    public static void NotifyForeground()
    {
        // Raises the event again without touching LastRequestUtc, so the time still reflects the
        // original request.
        if (NeedsReload)
        {
            ReloadRequested?.Invoke();
        }
    }

    // ---- Reload-loop guard ------------------------------------------------
    //
    // Recovery attempts are counted inside a short (10s) window; once more than
    // MaxReloadsPerBurst attempts fall inside it, further reloads are refused.
    private static DateTime _lastRecoveryUtc = DateTime.MinValue;
    private static int _burstCount;

    /// <summary>
    /// Returns whether a host reload should be performed on the just-received
    /// ProcessGone signal. Increments an internal counter on every call inside
    /// the burst window and gates further approvals until the window elapses.
    /// </summary>
    public static bool TryBeginRecovery(out int burstCount)
    {
        var now = DateTime.UtcNow;
        // Calls less than 10 seconds apart share a burst; any longer gap restarts the count at 1.
        if ((now - _lastRecoveryUtc) < TimeSpan.FromSeconds(10))
        {
            _burstCount++;
        }
        else
        {
            _burstCount = 1;
        }
        // The window slides: each call restarts it, so steady calls under 10 seconds apart keep
        // the count rising.
        _lastRecoveryUtc = now;
        burstCount = _burstCount;

        // With a limit of 2, the first and second calls in a burst are approved and the third is
        // refused, e.g. calls at 0s, 3s and 6s give counts 1, 2, 3 and return true, true, false.
        return _burstCount <= MaxReloadsPerBurst;
    }

    private const int MaxReloadsPerBurst = 2;
}
