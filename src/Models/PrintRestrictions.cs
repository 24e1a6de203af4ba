namespace Eureka.Models
{
    /// <summary>
    /// Immutable once constructed. No relation between the counts or page bounds is checked here.
    /// </summary>
    public class PrintRestrictions
    {
        public PrintRestrictions(
            int maxPagePrintCount,
            int availablePagePrintCount,
            bool userPageRangeEnabled,
            int? pageRangeMinPage = null,
            int? pageRangeMaxPage = null)
        {
            MaxPagePrintCount = maxPagePrintCount;
            AvailablePagePrintCount = availablePagePrintCount;
            UserPageRangeEnabled = userPageRangeEnabled;
            PageRangeMinPage = pageRangeMinPage;
            PageRangeMaxPage = pageRangeMaxPage;
        }

        /// <summary>
        /// The total number of pages that can be printed for this document.
        /// </summary>
        public int MaxPagePrintCount { get; private set; }

        /// <summary>
        /// The total number of pages that can be printed against the MaxPagePrintCount
        /// </summary>
        public int AvailablePagePrintCount { get; private set; }

        /// <summary>
        /// Specifies whether a user can select a page range to print.
        /// </summary>
        public bool UserPageRangeEnabled { get; private set; }

        /// <summary>
        /// Specifies the minimum page number that the user can select to print.
        /// If null, then the user cannot select a lower page.
        /// </summary>
        public int? PageRangeMinPage { get; private set; }

        /// <summary>
        /// Specifies the maximum page number that the user can select to print.
        /// If null, then the user cannot select a higher page.
        /// </summary>
        public int? PageRangeMaxPage { get; private set; }
        /// <summary>
        /// For example, a maximum of 50 with 20 available gives 30 printed. Nothing clamps this, so
        /// it goes negative if available exceeds maximum.
        /// </summary>
        public int PrintedPageCount => MaxPagePrintCount - AvailablePagePrintCount;

        /// <summary>
        /// Shared instance with no pages allowed, range selection off and no bounds, so
        /// PrintedPageCount is 0.
        /// </summary>
        public static readonly PrintRestrictions DocumentPrintingDisallowed = new PrintRestrictions(0, 0, false, null, null);
    }
}
