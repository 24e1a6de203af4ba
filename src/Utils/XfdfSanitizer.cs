/*
 * Cleans annotation XFDF by loading it as XML and blanking each contents element whose text is
 * entirely unreadable. It also strips unreadable characters from the trn-annot-preview value
 * inside the JSON held in each trn-custom-data bytes attribute. Both helpers use the same
 * character test: private-use, replacement, control, and code units above U+FFFD. A failure on the
 * whole document returns the input unchanged, while a bad JSON attribute is only logged and
 * skipped.
 */
using System;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Eureka.Utils
{
    public static class XfdfSanitizer
    {
        public static string CleanUnreadableAnnotationContents(string xfdf)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xfdf);

                var contentsNodes = doc.GetElementsByTagName("contents");
                foreach (XmlNode contentNode in contentsNodes)
                {
                    // Text that is empty or only whitespace also counts as unreadable, so such
                    // elements end up empty.
                    var value = contentNode.InnerText.Trim();
                    if (IsUnreadable(value))
                    {
                        contentNode.InnerText = string.Empty;
                    }
                }

                var customDataNodes = doc.GetElementsByTagName("trn-custom-data");

                foreach (XmlElement node in customDataNodes)
                {
                    var bytes = node.GetAttribute("bytes");
                    if (string.IsNullOrWhiteSpace(bytes)) continue;

                    try
                    {
                        var json = JObject.Parse(bytes);
                        if (json.TryGetValue("trn-annot-preview", out var previewToken))
                        {
                            var cleanedPreview = StripUnreadableCharacters(previewToken?.ToString()).Trim();
                            json["trn-annot-preview"] = cleanedPreview;
                            // The attribute is rewritten as compact JSON, and only when the
                            // preview key is present.
                            node.SetAttribute("bytes", json.ToString(Newtonsoft.Json.Formatting.None));
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger.Warn(ex, "Failed to parse trn-custom-data: " + bytes);
                    }
                }

                return doc.OuterXml;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Warn(ex, "Failed to sanitize XFDF");
                return xfdf;
            }
        }

        private static string StripUnreadableCharacters(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                // Exclude private use area and control characters
                if ((c >= '\uE000' && c <= '\uF8FF') ||
                    c == '\uFFFD' || char.IsControl(c) || c > 0xFFFD)
                    continue;

                sb.Append(c);
            }
            return sb.ToString();
        }

        private static bool IsUnreadable(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;

            return text.All(c =>
                (c >= '\uE000' && c <= '\uF8FF') || // Private use
                c == '\uFFFD' || // Replacement char
                char.IsControl(c) ||
                c > 0xFFFD // Fallbacks / noncharacters
            );
        }
    }
}
