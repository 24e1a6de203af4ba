/*
 * Holds an XFDF string given at construction and hands it out unchanged, either written to a
 * stream as UTF-8 or returned as the string itself.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Eureka.Utils;

namespace Eureka.Services
{
    /// <summary>
    /// Exports annotations from a PDF document to XFDF format.
    /// </summary>
    public class XfdfExporter
    {
        private readonly string _xfdf;

        public XfdfExporter(string xfdf)
        {
            _xfdf = xfdf;
        }

        public async Task ExportXfdfAsync(Stream stream)
        {
            // leaveOpen keeps the caller's stream usable after the writer is flushed and disposed.
            await using var writer = new StreamWriter(stream, Encoding.UTF8, 1024, leaveOpen: true);
            await writer.WriteAsync(_xfdf);
            AppLogger.Logger.Info($"Exported XFDF (length: {_xfdf.Length})");
        }

        public string ExportXfdfToString() => _xfdf;
    }
}
