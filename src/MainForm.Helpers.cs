using System;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The studio log: one line per entry in studio.log under the app's data folder. Log and
        /// LogMessage are the same log under the names other parts use.
        /// </summary>
        private void WriteLogLine(string level, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + (level ?? "INFO") + "] " + (message ?? "");
                File.AppendAllText(Path.Combine(ConfigStore.BaseDataDir, "studio.log"), line + Environment.NewLine);
            }
            catch { }
        }

        private void LogMessage(string level, string message)
        {
            WriteLogLine(level, message);
        }

        private void Log(string message)
        {
            WriteLogLine("INFO", message);
        }

        /// <summary>A double-quoted JavaScript string literal for any text.</summary>
        private static string JsString(string s)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(s ?? "");
        }

        /// <summary>Text escaped for use inside a single-quoted JavaScript literal.</summary>
        private static string JsSafe(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
                .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029").Replace("</", "<\\/");
        }

        /// <summary>
        /// Runs a script body (which may use return) in the page and gives its value as text: a
        /// returned string unquoted, anything else as its JSON, and "" for no value.
        /// </summary>
        private static async Task<string> EvalToStringAsync(CoreWebView2 core, string body)
        {
            if (core == null) return "";
            string raw = await core.ExecuteScriptAsync("(function(){" + body + "\n})()");
            if (string.IsNullOrEmpty(raw) || raw == "null") return "";
            if (raw.StartsWith("\""))
            {
                try { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<string>(raw); } catch { }
            }
            return raw;
        }

        /// <summary>The page selector for an element id.</summary>
        private static string ByIdJS(string id)
        {
            return "#" + (id ?? "").Trim();
        }
    }
}
