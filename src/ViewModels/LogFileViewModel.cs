/*
 * Renders the tail of the application log file as a styled HTML table for a web view. Init reads
 * every line of the file at MauiProgram.LogFilePath and walks them from the end, so the newest
 * entries come first. It parses up to 250 non-blank lines into LogEntry records with a regex. Each
 * record becomes one table row whose CSS class is chosen from its level. The page switches colors
 * to follow the system's light or dark scheme.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.Text;
using System.Text.RegularExpressions;

namespace Eureka.ViewModels
{
    public class LogFileViewModel : BaseViewModel
    {
        private HtmlWebViewSource _source;

        public void Init()
        {
            Source = LoadLogAsHtml(MauiProgram.LogFilePath, 250);
        }

        public HtmlWebViewSource Source
        {
            get => _source;
            set => SetProperty(ref _source, value);
        }

        private HtmlWebViewSource LoadLogAsHtml(string path, int numEntries)
        {
            var entries = new List<LogEntry>(numEntries);

            var lines = GetLines(path);

            // A line matches when it has a timestamp with a four-digit fraction of a second, an
            // uppercase level, one source token with no spaces, and then the rest of the line as
            // the message.
            var regex = new Regex(@"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{4})" +
                                  @"\s+(?<level>[A-Z]+)" +
                                  @"\s+(?<source>[^\s]+)" +
                                  @"\s+(?<message>.*)$");

            // Counting down from the last line lets the loop stop once numEntries rows are
            // collected. With 1,000 non-blank lines and numEntries 250, only the lines at index
            // 999 down to 750 are parsed. Blank lines are skipped and do not count toward the
            // limit.
            for (var i = lines.Count - 1; i >= 0 && entries.Count < numEntries; i--)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var match = regex.Match(line);
                if (match.Success)
                {
                    entries.Add(new LogEntry
                    {
                        time = match.Groups["time"].Value,
                        level = match.Groups["level"].Value,
                        source = match.Groups["source"].Value,
                        message = match.Groups["message"].Value +
                                  (match.Groups["exception"].Success ? " Exception: " + match
                                                                                               .Groups["exception"]
                                                                                               .Value
                                       : "")
                    });
                }
                else
                {
                    // Lines the pattern rejects are kept whole as rows with the info level and an
                    // unknown time, so no text is dropped from the view.
                    entries.Add(new LogEntry { time = "unknown", level = "info", source = "", message = line });
                }
            }

            var sb = new System.Text.StringBuilder();

            sb.Append(@"
<!doctype html>
<html>
<head>
  <meta charset='utf-8' />
  <meta name='viewport' content='width=device-width, initial-scale=1' />
  <style>
    :root { color-scheme: light dark; }

    body {
      margin: 0;
      padding: 10px;
      font-family: Consolas, 'Courier New', monospace;
      background: #ffffff;
      color: #111111;
    }

    table { border-collapse: collapse; width: 100%; }
    td { padding: 4px; vertical-align: top; }

    .entry { font-size: 12pt; }
    .time { width: 15%; opacity: 0.85; white-space: nowrap; }
    .level { width: 10%; text-transform: uppercase; font-weight: 600; white-space: nowrap; }
    .message { width: 75%; }
    .source { width: auto; font-size: 10pt; opacity: 0.75; }

    /* Levels */
    .lvl-error { font-weight: 700; }
    .lvl-warn  { font-weight: 700; }
    .lvl-info  { }
    .lvl-debug { opacity: 0.85; }

    /* Dark mode */
    @media (prefers-color-scheme: dark) {
      body { background: #121212; color: #eaeaea; }
      .source { color: #b0b0b0; }
      .lvl-error { color: #ff6b6b; }
      .lvl-warn  { color: #ffd166; }
      .lvl-info  { color: #eaeaea; }
      .lvl-debug { color: #cfcfcf; }
    }

    /* Light mode explicit colors */
    @media (prefers-color-scheme: light) {
      .source { color: #666666; }
      .lvl-error { color: #b00020; }
      .lvl-warn  { color: #8a5a00; }
      .lvl-debug { color: #333333; }
    }
  </style>
</head>
<body>
<table>");


            // Rows
            foreach (var entry in entries)
            {
                // The level is trimmed and lowercased before the switch, so "WARNING" and " warn "
                // both map to lvl-warn. Unknown levels, including the info level given to unparsed
                // lines, fall through to lvl-info.
                var levelKey = (entry.level ?? "").Trim().ToLowerInvariant();

                var cls = levelKey switch
                {
                    "error" => "lvl-error",
                    "warn" or "warning" => "lvl-warn",
                    "debug" => "lvl-debug",
                    "trace" => "lvl-debug", // optional alias
                    _ => "lvl-info",        // default
                };

                sb.Append("<tr>");
                // Every cell is HTML-encoded, so angle brackets or ampersands in log text display
                // as text instead of breaking the markup.
                sb.Append($"<td class=\"entry time\">{HtmlEncode(entry.time)}</td>");
                sb.Append($"<td class=\"entry level {cls}\">{HtmlEncode(entry.level)}</td>");
                sb.Append($"<td class=\"entry message {cls}\">{HtmlEncode(entry.message)}</td>");
                sb.Append($"<td class=\"entry source\">{HtmlEncode(entry.source)}</td>");
                sb.Append("</tr>\n");
            }


            sb.Append("</table></body></html>");

            return new HtmlWebViewSource() { Html = sb.ToString() };
        }

        string HtmlEncode(string input)
        {
            return System.Net.WebUtility.HtmlEncode(input);
        }

        List<string> GetLines(string path)
        {
            var lines = new List<string>();
            // FileShare.ReadWrite allows the file to be opened while the logger still holds it
            // open for writing. The whole file is read into memory, so memory use grows with the
            // log size.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }

            return lines;
        }
    }

    /// <summary>
    /// Holds one table row. All four values are strings taken straight from the regex groups or
    /// from the fallback for unparsed lines.
    /// </summary>
    public class LogEntry
    {
        public string time { get; set; }
        public string level { get; set; }
        public string source { get; set; }
        public string message { get; set; }
    }
}
