using Eureka.Models;
using System;

namespace Eureka.Services
{
    /// <summary>
    /// AsyncHandler stays null unless a handler sets it. Leaving it null selects the PrintWorkflow
    /// path described below.
    /// </summary>
    public class DocumentPrintingEventArgs : EventArgs
    {
        /// <summary>
        /// If set, the app must supply the file that will be printed as a byte array of a PDF file.
        /// If not set, the file to print must be supplied by the implementing DocumentPrintingDelegate
        /// through the PrintWorkflow object.
        /// </summary>
        public IPrintingHandler AsyncHandler
        {
            get; set;
        }
    }
}
