/*
 * Cleans a bookmark JSON object once, at construction, then returns the result as a string or
 * writes it to a caller's stream. Cleaning keeps only top-level properties and turns each value
 * into text with control characters removed. If parsing fails, the unmodified input is kept
 * instead.
 */
using Eureka.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Eureka.Services
{
    public class BookmarkExporter
    {
        private readonly string _bookmarkJson;

        public BookmarkExporter(string bookmarkJson)
        {
            _bookmarkJson = SanitizeBookmarkJson(bookmarkJson);
        }

        public string ExportBookmarkJson()
        {
            return _bookmarkJson;
        }

        public async Task ExportBookmarkJsonAsync(Stream stream)
        {
            // leaveOpen keeps the caller's stream usable after the writer is disposed; disposing
            // the writer flushes the text into the stream.
            await using var writer = new StreamWriter(stream, Encoding.UTF8, bufferSize: 1024, leaveOpen: true);
            
            await writer.WriteAsync(_bookmarkJson);

            AppLogger.Logger.Info($"Exported bookmarks JSON (length: {_bookmarkJson.Length}");
        }

        private static string SanitizeBookmarkJson(string rawJson)
        {
            try
            {
                // Parse the JSON into a JObject
                var json = JObject.Parse(rawJson);
                var cleanedJson = new JObject();

                foreach (var prop in json.Properties())
                {
                    // Every value becomes a string. A number 5 is stored as "5", and a nested
                    // object as its JSON text, whose line breaks the next step strips.
                    var value = prop.Value?.ToString() ?? "";
                    var cleanedValue = SanitizeString(value);

                    cleanedJson[prop.Name] = cleanedValue;
                }

                return cleanedJson.ToString(Formatting.None); // Ensure compact format
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Warn(ex, "Failed to sanitize bookmark JSON, returning raw.");
                // Invalid JSON or a root that is not an object makes JObject.Parse throw, so the
                // input is used unchanged, control characters included.
                return rawJson; // Fallback to original JSON if parsing fails
            }
        }

        private static string SanitizeString(string input)
        {
            if (string.IsNullOrEmpty(input))
                return "";

            // Remove all control characters
            return Regex.Replace(input, @"[\x00-\x1F]", "");
        }
    }
}
