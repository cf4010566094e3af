// Stand-in for the WebView2 runtime, which does not run under Mono on Linux.
// Shared helpers: answering scripts as a page would, and the bit of JSON that web messages
// need.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    internal static class ScriptAnswer
    {
        /// <summary>
        /// Records the script, then answers the handler's result, or "null" (what a script with
        /// no value gives) when there is no handler or it returns null. A handler that throws
        /// gives a faulted task.
        /// </summary>
        internal static Task<string> Run(List<string> executed, Func<string, string> handler, string script)
        {
            lock (executed)
            {
                executed.Add(script);
            }
            string answer = null;
            if (handler != null)
            {
                try
                {
                    answer = handler(script);
                }
                catch (Exception ex)
                {
                    return Task.FromException<string>(ex);
                }
            }
            return Task.FromResult(answer ?? "null");
        }
    }

    internal static class JsonText
    {
        internal static string Quote(string value)
        {
            if (value == null)
            {
                return "null";
            }
            StringBuilder sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Reads json as a single JSON string literal (surrounding white space allowed).
        /// Answers null when json is anything else.
        /// </summary>
        internal static string ReadString(string json)
        {
            if (json == null)
            {
                return null;
            }
            string text = json.Trim();
            if (text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"')
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            int i = 1;
            int end = text.Length - 1;
            while (i < end)
            {
                char c = text[i];
                if (c == '"' || c < 0x20)
                {
                    return null;
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                if (i + 1 >= end)
                {
                    return null;
                }
                char e = text[i + 1];
                i += 2;
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 > end || !int.TryParse(text.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            return null;
                        }
                        sb.Append((char)code);
                        i += 4;
                        break;
                    default:
                        return null;
                }
            }
            return sb.ToString();
        }
    }
}
