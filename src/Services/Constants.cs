/*
 * Mutable static integers for timer periods and a sync timeout. Any code in the assembly can read
 * them or change them at runtime.
 */
namespace Eureka.Services
{
    internal class Constants
    {
        public static int ValidateLicenseTriggerTimerValue = 60;
        public static int ValidateLicensePollTimerValue = 60;
        public static int AnnotationsUploadTimerValue = 300;
        public static int LicenseCheckTimerValue = 60;
        public static int AnnotationSyncTimeoutSeconds = 20;
    }
}
