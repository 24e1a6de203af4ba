/*
 * Maps the MAUI platform reported by DeviceInfo either to a hard-coded version string or to the
 * local Platform enum. Both lookups test the same platforms in the same order, and both fold Mac
 * Catalyst into the macOS entry.
 */
using Microsoft.Maui.Devices;
using System;

namespace Eureka.Utils
{
    public static class AppVersionHelper
    {
        /// <summary>
        /// Windows carries a four-part version while the other platforms carry three parts;
        /// GetPlatformVersion returns these strings as they are.
        /// </summary>
        private static string v_windows = "1.2.1.0";
        private static string v_android = "1.2.1";
        private static string v_macOS = "1.2.2";
        private static string v_iOS = "1.2.2";

        public enum Platform
        {
            Windows = 1,
            Android = 2,
            MacOS = 3,
            iOS = 4
        }

        public static string GetPlatformVersion()
        {
            var platform = DeviceInfo.Platform;

            if (platform == DevicePlatform.WinUI)
                return v_windows;

            if (platform == DevicePlatform.Android)
                return v_android;

            if (platform == DevicePlatform.macOS)
                return v_macOS;

            if (platform == DevicePlatform.iOS)
                return v_iOS;

            if (platform == DevicePlatform.MacCatalyst)
                return v_macOS;

            // Any platform not matched above gets the literal "Unknown" instead of an exception,
            // unlike GetCurrentPlatformEnum.
            return "Unknown";
        }

        public static Platform GetCurrentPlatformEnum()
        {
            var platform = DeviceInfo.Platform;

            if (platform == DevicePlatform.WinUI)
                return Platform.Windows;

            if (platform == DevicePlatform.Android)
                return Platform.Android;

            if (platform == DevicePlatform.macOS)
                return Platform.MacOS;

            if (platform == DevicePlatform.iOS)
                return Platform.iOS;

            if (platform == DevicePlatform.MacCatalyst)
                return Platform.MacOS;

            // Callers of this method must be ready for NotSupportedException on platforms such as
            // Tizen.
            throw new NotSupportedException($"Unsupported platform: {platform}");
        }
    }
}
