/*
 * Static app-wide slots for the document, video and print state in use, read and written directly
 * by other code. Nothing is validated or synchronized, and each property starts at its default
 * value.
 */
using Eureka.Models;
using Eureka.ViewModels;

namespace Eureka.Services
{
    public static class AppShellDataService
    {
        public static DocumentViewModel CurrentDocument { get; set; }
        public static VideoViewModel CurrentVideo { get; set; }
        public static PrintDestination? PrintType { get; set; }
        public static PrintStatus PrintingStatus { get; set; }
        public static List<PrinterInfo> AvailablePrinters { get; set; }
        public static int? CurrentPage { get; set; }
        public static int? MaxPages { get; set; }
        public static DrmVideo CurrentDownloadVideo { get; set; }
        public static long? LastActiveVideoDbId { get; set; }
    }
}
