/*
 * Keeps playback state in MAUI Preferences: a resume position per video id, plus one subtitle code
 * and one playback speed shared by all videos. Defaults are stored by removing the key, so readers
 * fall back to their default values.
 */
using Microsoft.Maui.Storage;

namespace Eureka.Services
{
    public static class VideoPositionService
    {
        private const string KeyPrefix = "vidpos_";
        private const string SubtitleCodeKey = "vidpref_subtitle";
        private const string PlaybackSpeedKey = "vidpref_speed";
        private const double DefaultPlaybackSpeed = 1.0;
        private const double NearEndThresholdSeconds = 30;
        private const double MinSaveThresholdSeconds = 5;

        /// <summary>
        /// Example: id 42 gives the key "vidpos_42".
        /// </summary>
        private static string BuildKey(long videoDbId) => $"{KeyPrefix}{videoDbId}";

        public static void SavePosition(long videoDbId, double positionSeconds)
        {
            // A position under 5 seconds is ignored, and any earlier saved value stays in place
            // rather than being cleared.
            if (positionSeconds < MinSaveThresholdSeconds) return;
            Preferences.Set(BuildKey(videoDbId), positionSeconds);
        }

        // Returns 0 if no saved position, or if the saved position is close enough to the end
        // that re-resuming would be silly; in that case also clears the saved position.
        public static double GetPosition(long videoDbId, double? durationSeconds = null)
        {
            var saved = Preferences.Get(BuildKey(videoDbId), 0.0);

            if (saved <= 0)
                return 0;

            // Example: duration 600 and saved 580 leave 20 ≤ 30, so the entry is cleared and 0 is
            // returned; without a duration the saved value is returned as is.
            if (durationSeconds is > 0 && (durationSeconds.Value - saved) <= NearEndThresholdSeconds)
            {
                ClearPosition(videoDbId);
                return 0;
            }

            return saved;
        }

        public static void ClearPosition(long videoDbId)
        {
            Preferences.Remove(BuildKey(videoDbId));
        }

        public static void SaveSubtitleCode(string? code)
        {
            if (string.IsNullOrEmpty(code))
                Preferences.Remove(SubtitleCodeKey);
            else
                Preferences.Set(SubtitleCodeKey, code);
        }

        public static string? GetSubtitleCode()
        {
            var code = Preferences.Get(SubtitleCodeKey, string.Empty);
            return string.IsNullOrEmpty(code) ? null : code;
        }

        public static void SavePlaybackSpeed(double speed)
        {
            // A speed within 0.01 of 1.0 counts as the default and removes the key, so
            // GetPlaybackSpeed returns 1.0.
            if (Math.Abs(speed - DefaultPlaybackSpeed) < 0.01)
                Preferences.Remove(PlaybackSpeedKey);
            else
                Preferences.Set(PlaybackSpeedKey, speed);
        }

        public static double GetPlaybackSpeed()
        {
            return Preferences.Get(PlaybackSpeedKey, DefaultPlaybackSpeed);
        }

        /// <summary>
        /// Per-video positions are untouched; only the shared subtitle and speed preferences are
        /// removed.
        /// </summary>
        public static void ClearPreferences()
        {
            Preferences.Remove(SubtitleCodeKey);
            Preferences.Remove(PlaybackSpeedKey);
        }
    }
}
