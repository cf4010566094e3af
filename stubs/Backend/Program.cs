// Stand-in for the program's backend (licence checks always refuse; sign-in refuses), written for
// running and testing on this machine. It serves only the routes that ApiClient calls: the
// Apps-Script-style action URL (POST /exec) and the worker routes under /api/.
//
// Usage: mono Backend.exe <port> [catalog.json]
//
// Replies that ApiClient reads are sent with status 200, because ApiClient only reads the body of
// a successful HTTP response; a refusal is carried by "success": false in the JSON itself.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DordaNo.Backend
{
    public static class Program
    {
        // Request bodies and the catalog file are limited to 16 MiB. ApiClient's own JSON limit is
        // 10485760 characters, which fits within this in the common case.
        private const int MaxJsonBytes = 16 * 1024 * 1024;

        private const string LicenceRefusedMessage = "Licence not accepted: this stand-in backend refuses every licence check.";
        private const string SignInRefusedMessage = "Google sign-in is not available on this stand-in backend.";

        private static string _catalogPath;

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || args.Length > 2 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: mono Backend.exe <port> [catalog.json]");
                return 2;
            }

            if (args.Length == 2)
            {
                // The file is read again at every request, so it may be edited while the server
                // runs. A missing file only gives a warning here.
                _catalogPath = Path.GetFullPath(args[1]);
                if (!File.Exists(_catalogPath))
                {
                    Console.Error.WriteLine("warning: catalog file not found yet: " + _catalogPath);
                }
            }

            string prefix = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("cannot listen on " + prefix + ": " + ex.Message);
                return 1;
            }

            Console.WriteLine("listening on " + prefix);

            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("accept failed: " + ex.Message);
                    if (!listener.IsListening) return 1;
                    continue;
                }
                ThreadPool.QueueUserWorkItem(state => Handle((HttpListenerContext)state), ctx);
            }
        }

        private sealed class Reply
        {
            public int Status;
            public Dictionary<string, object> Json;
            public string Location;
            public string Allow;
        }

        private static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            Reply reply;
            try
            {
                reply = Route(req);
            }
            catch (Exception ex)
            {
                reply = JsonReply(500, Fail("internal error: " + ex.Message, "INTERNAL_ERROR"));
            }

            // The line is logged after sending, so a reply the listener refused to carry (Mono
            // answers a body-less POST with 411 on its own) is logged as not sent.
            string outcome;
            try
            {
                Send(ctx.Response, reply);
                outcome = reply.Status.ToString();
            }
            catch (Exception ex)
            {
                outcome = "reply not sent (" + ex.GetType().Name + ")";
            }
            Console.WriteLine(req.HttpMethod + " " + req.RawUrl + " HTTP/" + req.ProtocolVersion + " -> " + outcome);
        }

        private static Reply Route(HttpListenerRequest req)
        {
            string path = req.Url.AbsolutePath;
            if (path.Length > 1) path = path.TrimEnd('/');
            string method = req.HttpMethod;

            switch (path)
            {
                case "/exec":
                    return method == "POST" ? HandleAction(req) : NotAllowed("POST");
                case "/api/member/verify":
                    return method == "POST" ? HandleMemberVerify(req) : NotAllowed("POST");
                case "/api/health":
                    return method == "GET" ? HandleHealth() : NotAllowed("GET");
                case "/api/catalog":
                    return method == "GET" ? HandleCatalog() : NotAllowed("GET");
                case "/api/oauth/google/start":
                    return method == "GET" ? HandleOAuthStart(req) : NotAllowed("GET");
                case "/api/oauth/google/claim":
                    return method == "POST" ? HandleOAuthClaim(req) : NotAllowed("POST");
                case "/api/oauth/google":
                    return method == "POST" ? HandleOAuthExchange(req) : NotAllowed("POST");
                case "/api/admin/sync":
                    return method == "POST" ? HandleAdminSync(req) : NotAllowed("POST");
                default:
                    return JsonReply(404, Fail("not found: " + path, "NOT_FOUND"));
            }
        }

        // POST /exec — the action URL. The body is JSON sent as text/plain with an "action" field.
        private static Reply HandleAction(HttpListenerRequest req)
        {
            Dictionary<string, object> body;
            string error;
            if (!TryReadJsonBody(req, out body, out error)) return JsonReply(200, Fail(error, "BAD_REQUEST"));

            string action = GetStr(body, "action");
            if (action == "verifyDesktopLicense")
            {
                if (GetStr(body, "email") == "" || GetStr(body, "license_code") == "")
                {
                    return JsonReply(200, Fail("email and license_code are required.", "MISSING_FIELDS"));
                }
                return JsonReply(200, Fail(LicenceRefusedMessage, "LICENSE_REFUSED"));
            }

            if (action == "getDesktopStudioCatalog")
            {
                return CatalogReply();
            }

            // The member behind a session token and that member's extras: this server never
            // issues a session (every licence check refuses), so no token is known here.
            if (action == "whoAmI" || action == "getWorkspaceExtras")
            {
                if (GetStr(body, "token") == "") return JsonReply(200, Fail("token is required.", "MISSING_FIELDS"));
                return JsonReply(200, Fail("Session not found: this stand-in backend issues no sessions.", "SESSION_NOT_FOUND"));
            }

            Dictionary<string, object> reply = Fail("unknown action", "UNKNOWN_ACTION");
            reply["action"] = action;
            return JsonReply(200, reply);
        }

        // POST /api/member/verify — always refuses. LicenseLoginForm uses the reply only when it
        // holds a "data" object, and reads data.verified, data.reason and the message from it.
        private static Reply HandleMemberVerify(HttpListenerRequest req)
        {
            Dictionary<string, object> body;
            string error;
            if (!TryReadJsonBody(req, out body, out error)) return JsonReply(200, Fail(error, "BAD_REQUEST"));

            string email = GetStr(body, "email").ToLowerInvariant();
            string message = email == "" ? "email is required." : LicenceRefusedMessage;

            Dictionary<string, object> data = new Dictionary<string, object>();
            data["verified"] = false;
            data["reason"] = "not_found";
            data["message"] = message;
            data["email"] = email;

            Dictionary<string, object> reply = Fail(message, email == "" ? "MISSING_FIELDS" : "LICENSE_REFUSED");
            reply["data"] = data;
            return JsonReply(200, reply);
        }

        // GET /api/health — reports that this server offers no Google sign-in.
        private static Reply HandleHealth()
        {
            Dictionary<string, object> reply = new Dictionary<string, object>();
            reply["success"] = true;
            reply["has_google_oauth"] = false;
            reply["catalog_configured"] = _catalogPath != null;
            return JsonReply(200, reply);
        }

        // GET /api/catalog — the catalog file given at start, wrapped as {success, data}.
        private static Reply HandleCatalog()
        {
            return CatalogReply();
        }

        // GET /api/oauth/google/start?platform=desktop&port=N&state=S — the browser is sent back
        // to the program's loopback listener with an error and the same state, which ends the
        // sign-in there. Only a 127.0.0.1 address is ever used as the redirect target.
        private static Reply HandleOAuthStart(HttpListenerRequest req)
        {
            int port;
            string portText = req.QueryString["port"] ?? "";
            if (!int.TryParse(portText, out port) || port < 1 || port > 65535)
            {
                return JsonReply(400, Fail("port is missing or invalid.", "BAD_REQUEST"));
            }

            string state = req.QueryString["state"] ?? "";
            string location = "http://127.0.0.1:" + port + "/oauth2callback/" +
                              "?error=" + Uri.EscapeDataString(SignInRefusedMessage) +
                              "&state=" + Uri.EscapeDataString(state);

            Reply reply = JsonReply(302, Fail(SignInRefusedMessage, "OAUTH_UNAVAILABLE"));
            reply.Location = location;
            return reply;
        }

        // POST /api/oauth/google/claim — {ticket}. No ticket is ever issued, so none is redeemed.
        private static Reply HandleOAuthClaim(HttpListenerRequest req)
        {
            Dictionary<string, object> body;
            string error;
            if (!TryReadJsonBody(req, out body, out error)) return JsonReply(200, Fail(error, "BAD_REQUEST"));

            if (GetStr(body, "ticket") == "") return JsonReply(200, Fail("ticket is required.", "MISSING_FIELDS"));
            return JsonReply(200, Fail(SignInRefusedMessage, "OAUTH_UNAVAILABLE"));
        }

        // POST /api/oauth/google — {code, redirect_uri, code_verifier, device_id}. No code is
        // exchanged.
        private static Reply HandleOAuthExchange(HttpListenerRequest req)
        {
            Dictionary<string, object> body;
            string error;
            if (!TryReadJsonBody(req, out body, out error)) return JsonReply(200, Fail(error, "BAD_REQUEST"));

            if (GetStr(body, "code") == "" || GetStr(body, "redirect_uri") == "" || GetStr(body, "code_verifier") == "")
            {
                return JsonReply(200, Fail("code, redirect_uri and code_verifier are required.", "MISSING_FIELDS"));
            }
            return JsonReply(200, Fail(SignInRefusedMessage, "OAUTH_UNAVAILABLE"));
        }

        // POST /api/admin/sync — {config} with the X-Admin-Secret header. No secret is accepted,
        // and the secret is never logged.
        private static Reply HandleAdminSync(HttpListenerRequest req)
        {
            string secret = (req.Headers["X-Admin-Secret"] ?? "").Trim();
            if (secret == "") return JsonReply(200, Fail("X-Admin-Secret header is required.", "UNAUTHORIZED"));

            Dictionary<string, object> body;
            string error;
            if (!TryReadJsonBody(req, out body, out error)) return JsonReply(200, Fail(error, "BAD_REQUEST"));

            if (!body.ContainsKey("config") || !(body["config"] is Dictionary<string, object>))
            {
                return JsonReply(200, Fail("config object is required.", "MISSING_FIELDS"));
            }
            return JsonReply(200, Fail("Admin secret not accepted: this stand-in backend accepts no admin sync.", "FORBIDDEN"));
        }

        private static Reply CatalogReply()
        {
            if (_catalogPath == null) return JsonReply(200, Fail("catalog not configured", "CATALOG_NOT_CONFIGURED"));

            string text;
            try
            {
                FileInfo info = new FileInfo(_catalogPath);
                if (!info.Exists) return JsonReply(200, Fail("catalog file not found.", "CATALOG_UNREADABLE"));
                if (info.Length > MaxJsonBytes) return JsonReply(200, Fail("catalog file is too large.", "CATALOG_INVALID"));
                text = File.ReadAllText(_catalogPath, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                return JsonReply(200, Fail("catalog file could not be read: " + ex.Message, "CATALOG_UNREADABLE"));
            }

            object parsed;
            try
            {
                parsed = NewSerializer().DeserializeObject(text);
            }
            catch (Exception ex)
            {
                return JsonReply(200, Fail("catalog file is not valid JSON: " + ex.Message, "CATALOG_INVALID"));
            }

            Dictionary<string, object> data = parsed as Dictionary<string, object>;
            if (data == null) return JsonReply(200, Fail("catalog file must hold a JSON object.", "CATALOG_INVALID"));

            Dictionary<string, object> reply = new Dictionary<string, object>();
            reply["success"] = true;
            reply["message"] = "";
            reply["data"] = data;
            return JsonReply(200, reply);
        }

        private static bool TryReadJsonBody(HttpListenerRequest req, out Dictionary<string, object> body, out string error)
        {
            body = null;
            error = null;
            if (req.ContentLength64 > MaxJsonBytes)
            {
                error = "request body is too large.";
                return false;
            }

            byte[] bytes;
            using (MemoryStream buffer = new MemoryStream())
            {
                byte[] chunk = new byte[8192];
                int read;
                while ((read = req.InputStream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.Write(chunk, 0, read);
                    if (buffer.Length > MaxJsonBytes)
                    {
                        error = "request body is too large.";
                        return false;
                    }
                }
                bytes = buffer.ToArray();
            }

            string text = Encoding.UTF8.GetString(bytes);
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "request body is empty.";
                return false;
            }

            object parsed;
            try
            {
                parsed = NewSerializer().DeserializeObject(text);
            }
            catch (Exception ex)
            {
                error = "request body is not valid JSON: " + ex.Message;
                return false;
            }

            body = parsed as Dictionary<string, object>;
            if (body == null)
            {
                error = "request body must be a JSON object.";
                return false;
            }
            return true;
        }

        private static string GetStr(Dictionary<string, object> dict, string key)
        {
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return "";
            return dict[key].ToString().Trim();
        }

        private static Dictionary<string, object> Fail(string message, string errorCode)
        {
            Dictionary<string, object> reply = new Dictionary<string, object>();
            reply["success"] = false;
            reply["message"] = message;
            reply["error_code"] = errorCode;
            return reply;
        }

        private static Reply JsonReply(int status, Dictionary<string, object> json)
        {
            return new Reply { Status = status, Json = json };
        }

        private static Reply NotAllowed(string allow)
        {
            Reply reply = JsonReply(405, Fail("method not allowed; use " + allow + ".", "METHOD_NOT_ALLOWED"));
            reply.Allow = allow;
            return reply;
        }

        private static JavaScriptSerializer NewSerializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = MaxJsonBytes;
            return serializer;
        }

        private static void Send(HttpListenerResponse response, Reply reply)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(NewSerializer().Serialize(reply.Json));
            response.StatusCode = reply.Status;
            response.ContentType = "application/json; charset=utf-8";
            response.Headers["Cache-Control"] = "no-store";
            if (reply.Location != null) response.RedirectLocation = reply.Location;
            if (reply.Allow != null) response.Headers["Allow"] = reply.Allow;
            response.ContentLength64 = bytes.Length;
            using (Stream output = response.OutputStream)
            {
                output.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
