using System;
using System.Linq;
using System.Threading.Tasks;

namespace Eureka.Models
{
    /// <summary>
    /// Everything a print flow needs for one document. When both are set, FileBytes takes priority
    /// over FilePath. Restrictions may carry the shared disallowed instance, which allows zero
    /// pages.
    /// </summary>
    public class PrintRequest
    {
        /// <summary>
        /// Where to send the print request.
        /// </summary>
        public PrintDestination Destination { get; set; }

        /// <summary>
        /// Fully qualified file path to the document to be printed.
        /// Allows direct path reading in native layer.
        /// <para>FileBytes should be given priority, only if FilePath is null should this be used.</para>
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// The file bytes of the document to be printed
        /// <para>This should be used for printing a Wopi/Cloud file document</para>
        /// <para>FileBytes should be given priority, only if FilePath is null should this be used.</para>
        /// </summary>
        public byte[] FileBytes { get; set; }

        /// <summary>
        /// The title of the document as described in the title
        /// bar of the print service.
        /// </summary>
        public string DocumentTitle { get; set; }

        /// <summary>
        /// Print restrictions for this document.
        /// </summary>
        public PrintRestrictions Restrictions { get; set; }

        /// <summary>
        /// The current page from whatever viewer
        /// is currently displaying the document
        /// </summary>
        public int CurrentPage { get; set; }

        /// <summary>
        /// The total number of pages in the document
        /// </summary>
        public int NumPages { get; set; }

        /// <summary>
        /// A function that when called and tapped into to check if a specific printer
        /// is allowed to print.
        /// </summary>
        public Func<IIsPrinterAllowedRequest, Task<Result<IsPrinterAllowedResponse>>> IsPrinterAllowed { get; set; }
    }
}
