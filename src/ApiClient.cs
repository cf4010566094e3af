/*
 * Wraps the app's calls to its backend and to a configured Cloudflare Worker, plus two Google
 * sign-in flows that catch the browser redirect on a loopback HttpListener. Blocking
 * HttpWebRequest work runs inside Task.Run, and most failures come back as fields of ApiResult or
 * GoogleOAuthResult rather than as exceptions. PostSync is the shared transport: license checks,
 * catalog and whoAmI requests, extras, member verification and the OAuth claim and exchange calls
 * all go through it and read its success, message, error_code and data fields.
 * ApplyPublicCatalogToConfig merges a fetched catalog into the caller's AppConfig in place. The
 * GetStr, GetInt, GetDouble and GetBool readers turn loosely typed deserialized values into
 * fallbacks instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace DordaNo
{
    /// <summary>
    /// Holds no state of its own; each method reads what it needs from its arguments, though the
    /// TLS setting several methods write is process-wide.
    /// </summary>
    public static class ApiClient
    {
        public static string GetActiveApiUrl(AppConfig cfg)
        {
            // Production is chosen only when ApiEnvironment equals "production" ignoring case; any
            // other value, including null or empty, selects staging. A null config or null URL
            // yields an empty string, which PostSync turns into a not-configured failure without
            // sending a request.
            if (cfg == null) return "";
            if (string.Equals(cfg.ApiEnvironment, "production", StringComparison.OrdinalIgnoreCase))
            {
                return cfg.ProductionApiUrl ?? "";
            }
            return cfg.StagingApiUrl ?? ""; // Default staging
        }

        public static Task<ApiResult> PostAsync(string url, Dictionary<string, object> payload)
        {
            // Runs the blocking PostSync on a thread-pool thread so awaiting callers are not
            // blocked; PostSync catches every exception inside its try, so the task completes with
            // a result object.
            return Task.Run(() => PostSync(url, payload));
        }

        private static ApiResult PostSync(string url, Dictionary<string, object> payload)
        {
            // Starts as a failure; each path below replaces the message, and only a parsed reply
            // with a true success flag sets Success.
            ApiResult res = new ApiResult { Success = false, Message = "Tidak dapat terhubung ke server." };
            if (string.IsNullOrWhiteSpace(url))
            {
                res.Message = "URL server backend belum diatur.";
                return res;
            }

            try
            {
                // SecurityProtocol is process-wide, so this restricts every later HttpWebRequest
                // in the process to TLS 1.2; the empty catch lets the request go ahead if the
                // runtime rejects the value.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Raises the serializer limit to 10,485,760 characters (10 × 1024 × 1024) so large
                // payloads and replies are not rejected; the same serializer parses the reply
                // later.
                serializer.MaxJsonLength = 10485760;
                string json = serializer.Serialize(payload);
                byte[] data = Encoding.UTF8.GetBytes(json);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                // The body is JSON despite the text/plain type. ContentLength is the UTF-8 byte
                // count, not the string length, so non-ASCII text is measured correctly.
                req.ContentType = "text/plain;charset=utf-8";
                req.ContentLength = data.Length;
                req.AllowAutoRedirect = true;
                // Both the wait for a response and each stream read or write are capped at 18
                // seconds; exceeding either raises a WebException handled below.
                req.Timeout = 18000;
                req.ReadWriteTimeout = 18000;
                req.UserAgent = "galveTro-AI-Studio/1.0.54";

                // The request stream must be written and closed before GetResponse, which
                // completes the request and waits for the reply.
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                string responseString = "";
                // GetResponse throws WebException for non-success HTTP statuses, so an error body
                // from the server is not parsed here; those cases land in the WebException
                // handler.
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                using (Stream respStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(respStream, Encoding.UTF8))
                {
                    responseString = reader.ReadToEnd();
                }

                // An empty or whitespace-only body is a failure even when the HTTP status was
                // success.
                if (string.IsNullOrWhiteSpace(responseString))
                {
                    res.Message = "Server mengembalikan respons kosong.";
                    return res;
                }

                // Malformed JSON throws and is reported by the general catch; a JSON null literal
                // deserializes to null and is handled here.
                Dictionary<string, object> parsed = serializer.Deserialize<Dictionary<string, object>>(responseString);
                if (parsed == null)
                {
                    res.Message = "Format respons server tidak valid.";
                    return res;
                }

                // Success needs a real JSON boolean true: the string "true" or the number 1 leaves
                // it false. A missing or null message or error_code becomes an empty string.
                res.Success = parsed.ContainsKey("success") && parsed["success"] is bool && (bool)parsed["success"];
                res.Message = (parsed.ContainsKey("message") && parsed["message"] != null) ? parsed["message"].ToString() : "";
                res.ErrorCode = (parsed.ContainsKey("error_code") && parsed["error_code"] != null) ? parsed["error_code"].ToString() : "";

                // Data is set only when the reply's data field is a JSON object; an array, scalar
                // or absent field leaves it null, which callers such as WhoAmIAsync treat as
                // failure.
                if (parsed.ContainsKey("data") && parsed["data"] is Dictionary<string, object>)
                {
                    res.Data = (Dictionary<string, object>)parsed["data"];
                }

                return res;
            }
            catch (WebException ex)
            {
                // Closing the attached error response releases its connection; the message then
                // includes the WebException status name, such as Timeout or NameResolutionFailure.
                if (ex.Response != null) ex.Response.Close();
                res.Message = "Gagal terhubung ke server galveTro (" + ex.Status + "). Periksa koneksi internet Anda.";
                return res;
            }
            catch (Exception ex)
            {
                // Any other failure, such as an invalid URL, a serialization error or unparseable
                // JSON, reports the exception text.
                res.Message = "Kendala verifikasi server: " + ex.Message;
                return res;
            }
        }

        public static Task<ApiResult> VerifyDesktopLicenseAsync(AppConfig cfg, string email, string licenseCode)
        {
            // Email and license code are trimmed and the device id attached. With a null config
            // all of these become empty strings, and GetActiveApiUrl returns an empty URL, so
            // PostSync fails without a request.
            var payload = new Dictionary<string, object>
            {
                { "action", "verifyDesktopLicense" },
                { "email", (email ?? "").Trim() },
                { "license_code", (licenseCode ?? "").Trim() },
                { "device_id", (cfg != null) ? (cfg.DeviceId ?? "") : "" }
            };

            return PostAsync(GetActiveApiUrl(cfg), payload);
        }

        public static Task<ApiResult> FetchDesktopCatalogAsync(AppConfig cfg)
        {
            // Sends the stored session token to the active backend; a null config or token sends
            // an empty string.
            var payload = new Dictionary<string, object>
            {
                { "action", "getDesktopStudioCatalog" },
                { "token", (cfg != null) ? (cfg.SessionToken ?? "") : "" }
            };

            return PostAsync(GetActiveApiUrl(cfg), payload);
        }

        public static string GetStr(Dictionary<string, object> dict, string key, string fallback)
        {
            // Returns the trimmed text of a value, or fallback when the dictionary, key or value
            // is missing or the trimmed text is empty; for example "  " yields fallback and 42
            // yields "42".
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return fallback;
            string val = dict[key].ToString().Trim();
            return string.IsNullOrEmpty(val) ? fallback : val;
        }

        public static bool HasCloudflareWorker(AppConfig cfg)
        {
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.CloudflareWorkerUrl)) return false;
            string u = cfg.CloudflareWorkerUrl.Trim();
            return u.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                   u.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The studio's backend control (catalog sync) runs through the worker.</summary>
        public static bool IsCloudflareControlEnabled(AppConfig cfg)
        {
            // Gives the same answer as HasCloudflareWorker: a worker URL with a scheme is the only
            // condition.
            return HasCloudflareWorker(cfg);
        }

        public static ApiEnvironmentConfig GetActiveEnvironment(AppConfig cfg)
        {
            // Name uses the same production test as GetActiveApiUrl, so the two always agree; a
            // null cfg gives staging with empty URLs. WorkerUrl is trimmed and stripped of
            // trailing slashes, and Config holds the cfg passed in.
            return new ApiEnvironmentConfig
            {
                Name = cfg != null && string.Equals(cfg.ApiEnvironment, "production", StringComparison.OrdinalIgnoreCase) ? "production" : "staging",
                ApiUrl = GetActiveApiUrl(cfg),
                WorkerUrl = cfg != null ? NormalizeWorkerBase(cfg.CloudflareWorkerUrl) : "",
                Config = cfg
            };
        }

        /// <summary>The member behind a session token, as the backend knows it.</summary>
        public static async Task<ApiWhoAmIResult> WhoAmIAsync(ApiEnvironmentConfig env, string token)
        {
            // A null env posts to an empty URL, which PostSync rejects without a request. Ok needs
            // both a true success flag and an object in data; on failure User and Plan are not
            // assigned and only Message is filled.
            ApiResult r = await PostAsync(env != null ? env.ApiUrl : "", new Dictionary<string, object> { { "action", "whoAmI" }, { "token", token ?? "" } });
            ApiWhoAmIResult who = new ApiWhoAmIResult { Ok = r.Success && r.Data != null, Message = r.Message };
            if (!who.Ok) return who;
            // User and plan fields come from flat keys of the data object; absent keys become
            // empty strings, and is_pro accepts a JSON boolean or the text true or false,
            // otherwise false.
            who.User = new ApiWhoAmIUser
            {
                Name = GetStr(r.Data, "name", ""),
                Email = GetStr(r.Data, "email", ""),
                LicenseCode = GetStr(r.Data, "license_code", ""),
                IsPro = GetBool(r.Data, "is_pro", false)
            };
            who.PlanCode = GetStr(r.Data, "plan_code", "");
            who.Plan = new ApiWhoAmIPlan { Name = GetStr(r.Data, "plan_name", "") };
            return who;
        }

        /// <summary>The public catalog from the worker (FetchPublicCatalogAsync).</summary>
        public static async Task<ApiProductsResult> GetPublicProductsAsync(ApiEnvironmentConfig env)
        {
            // The catalog comes from the worker's GET endpoint, not from env.ApiUrl; a null env or
            // a config without a worker URL yields the not-active failure. Plans receives the
            // whole Data dictionary, which may be the entire reply when it has no data object.
            ApiResult r = await FetchPublicCatalogAsync(env != null ? env.Config : null);
            return new ApiProductsResult { Ok = r.Success && r.Data != null, Message = r.Message, Plans = r.Data };
        }

        /// <summary>Per-member extras for a session: App+ link overrides and store tokens.</summary>
        public static async Task<ApiExtrasResult> GetWorkspaceExtrasAsync(ApiEnvironmentConfig env, string token)
        {
            // Ok requires an object in data. After that StoreTokens is always a list, possibly
            // empty, while ReferralLinkOverrides is null when the key is missing or is not a JSON
            // object.
            ApiResult r = await PostAsync(env != null ? env.ApiUrl : "", new Dictionary<string, object> { { "action", "getWorkspaceExtras" }, { "token", token ?? "" } });
            ApiExtrasResult extras = new ApiExtrasResult { Ok = r.Success && r.Data != null, Message = r.Message };
            if (!extras.Ok) return extras;
            extras.ReferralLinkOverrides = r.Data.ContainsKey("referral_link_overrides") ? r.Data["referral_link_overrides"] as Dictionary<string, object> : null;
            extras.StoreTokens = new List<Dictionary<string, object>>();
            // JavaScriptSerializer turns JSON arrays inside an untyped dictionary into ArrayList,
            // so store_tokens is read as one; any other shape leaves tokens null and the list
            // empty.
            System.Collections.ArrayList tokens = r.Data.ContainsKey("store_tokens") ? r.Data["store_tokens"] as System.Collections.ArrayList : null;
            if (tokens != null)
            {
                foreach (object t in tokens)
                {
                    // Elements that are not JSON objects, such as strings or numbers, are skipped
                    // instead of failing the whole result.
                    if (t is Dictionary<string, object>) extras.StoreTokens.Add((Dictionary<string, object>)t);
                }
            }
            return extras;
        }

        private static string NormalizeWorkerBase(string url)
        {
            // Trims and removes every trailing slash so paths can be appended with their own
            // leading slash; a base ending in two slashes loses both, and null gives an empty
            // string.
            string u = (url ?? "").Trim();
            while (u.EndsWith("/")) u = u.Substring(0, u.Length - 1);
            return u;
        }

        public static Task<ApiResult> VerifyMemberWithCloudflareAsync(AppConfig cfg, string email, string manualCode, string googleIdToken)
        {
            // Without a worker this returns an already completed failed task and sends nothing.
            if (!HasCloudflareWorker(cfg))
            {
                return Task.FromResult(new ApiResult { Success = false, Message = "Cloudflare Worker belum dikonfigurasi." });
            }

            // The email is trimmed and lower-cased so the worker sees one form per address; the
            // Google ID token is sent untrimmed, and either it or the manual code may be empty.
            string endpoint = NormalizeWorkerBase(cfg.CloudflareWorkerUrl) + "/api/member/verify";
            var payload = new Dictionary<string, object>
            {
                { "email", (email ?? "").Trim().ToLowerInvariant() },
                { "verification_code", (manualCode ?? "").Trim() },
                { "google_id_token", (googleIdToken ?? "") },
                { "device_id", (cfg != null) ? cfg.DeviceId ?? "" : "" },
                { "platform", "desktop" }
            };

            return PostAsync(endpoint, payload);
        }

        public static Task<ApiResult> SyncAdminConfigToCloudflareAsync(AppConfig cfg)
        {
            return Task.Run(() =>
            {
                ApiResult res = new ApiResult { Success = false, Message = "Cloudflare Worker belum aktif." };
                // Needs both a worker URL and a non-blank admin secret; otherwise it returns the
                // not-active failure without a request.
                if (!HasCloudflareWorker(cfg) || string.IsNullOrWhiteSpace(cfg.CloudflareAdminSecret)) return res;

                try
                {
                    try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    serializer.MaxJsonLength = 10485760;

                    string endpoint = NormalizeWorkerBase(cfg.CloudflareWorkerUrl) + "/api/admin/sync";
                    // The whole AppConfig is serialized under the config key, so every property
                    // JavaScriptSerializer can read is sent.
                    var payload = new Dictionary<string, object>
                    {
                        { "config", cfg }
                    };
                    byte[] data = Encoding.UTF8.GetBytes(serializer.Serialize(payload));

                    var req = (HttpWebRequest)WebRequest.Create(endpoint);
                    req.Method = "POST";
                    // Unlike PostSync this request is sent as application/json, and the secret is
                    // trimmed before going into the X-Admin-Secret header. Only Timeout is set, so
                    // stream reads keep the default ReadWriteTimeout.
                    req.ContentType = "application/json;charset=utf-8";
                    req.Headers["X-Admin-Secret"] = cfg.CloudflareAdminSecret.Trim();
                    req.ContentLength = data.Length;
                    req.Timeout = 18000;

                    using (var stream = req.GetRequestStream()) stream.Write(data, 0, data.Length);

                    // Only success and message are read; any data in the reply is ignored. HTTP
                    // error statuses and malformed JSON throw and are reported through the catch
                    // with the exception text.
                    using (var response = (HttpWebResponse)req.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string resp = reader.ReadToEnd();
                        var parsed = serializer.Deserialize<Dictionary<string, object>>(resp);
                        if (parsed != null)
                        {
                            res.Success = parsed.ContainsKey("success") && parsed["success"] is bool && (bool)parsed["success"];
                            res.Message = (parsed.ContainsKey("message") && parsed["message"] != null) ? parsed["message"].ToString() : "";
                        }
                    }
                }
                catch (Exception ex)
                {
                    res.Message = "Cloudflare sync error: " + ex.Message;
                }

                return res;
            });
        }

        public static Task<ApiResult> FetchPublicCatalogAsync(AppConfig cfg)
        {
            return Task.Run(() =>
            {
                ApiResult res = new ApiResult { Success = false, Message = "Cloudflare Worker belum aktif." };
                // Without a worker URL this returns the not-active failure without sending a
                // request.
                if (!HasCloudflareWorker(cfg)) return res;

                try
                {
                    try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    serializer.MaxJsonLength = 10485760;
                    // Appends the current UTC tick count as a query value so each request URL
                    // differs and no cache keyed on the full URL can answer it.
                    string endpoint = NormalizeWorkerBase(cfg.CloudflareWorkerUrl) + "/api/catalog?t=" + DateTime.UtcNow.Ticks;

                    var req = (HttpWebRequest)WebRequest.Create(endpoint);
                    req.Method = "GET";
                    req.Accept = "application/json";
                    // A 15-second limit on the whole GET; timeouts and HTTP errors become the
                    // catalog error message below.
                    req.Timeout = 15000;

                    using (var response = (HttpWebResponse)req.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string resp = reader.ReadToEnd();
                        var parsed = serializer.Deserialize<Dictionary<string, object>>(resp);
                        if (parsed != null)
                        {
                            // Same success and message rule as PostSync; Success still depends on
                            // a top-level JSON boolean success even when the catalog is the whole
                            // reply.
                            res.Success = parsed.ContainsKey("success") && parsed["success"] is bool && (bool)parsed["success"];
                            res.Message = (parsed.ContainsKey("message") && parsed["message"] != null) ? parsed["message"].ToString() : "";
                            // Prefers a nested data object; otherwise the whole parsed reply,
                            // including success and message, becomes Data so
                            // ApplyPublicCatalogToConfig can read catalog keys at the top level.
                            if (parsed.ContainsKey("data") && parsed["data"] is Dictionary<string, object>)
                                res.Data = (Dictionary<string, object>)parsed["data"];
                            else
                                res.Data = parsed;
                        }
                    }
                }
                catch (Exception ex)
                {
                    res.Message = "Cloudflare catalog error: " + ex.Message;
                }

                return res;
            });
        }

        private static int ParseVerPart(string part)
        {
            // Reads the first run of digits in a version segment, skipping a non-digit prefix and
            // stopping at the first non-digit after digits start: "3-beta" gives 3, "rc2" gives 2,
            // "1a2" gives 1 and "beta" gives 0. A run too long for int fails TryParse and also
            // gives 0.
            if (string.IsNullOrEmpty(part)) return 0;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < part.Length; i++)
            {
                if (char.IsDigit(part[i])) sb.Append(part[i]);
                else if (sb.Length > 0) break;
            }
            int val;
            return (sb.Length > 0 && int.TryParse(sb.ToString(), out val)) ? val : 0;
        }

        public static string NormalizeSemVer(string raw)
        {
            // Removes a single leading v or V and trims spaces around the rest: " v2.1 " becomes
            // "2.1"; later characters are untouched.
            string s = (raw ?? "").Trim();
            if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1).Trim();
            return s;
        }

        public static int CompareSemVer(string currentVer, string remoteVer)
        {
            // Returns -1 when remoteVer is newer, 1 when it is older and 0 when equal; an empty
            // remote version compares equal and an empty current version always counts as older.
            // Missing segments count as 0, so "1.2" equals "1.2.0". For "v1.2" against "1.10.0",
            // segment 0 gives 1 and 1, segment 1 gives 2 and 10, so the result is -1 because
            // segments compare as numbers.
            string a = NormalizeSemVer(currentVer);
            string b = NormalizeSemVer(remoteVer);
            if (string.IsNullOrEmpty(b)) return 0;
            if (string.IsNullOrEmpty(a)) return -1;
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int va = i < pa.Length ? ParseVerPart(pa[i]) : 0;
                int vb = i < pb.Length ? ParseVerPart(pb[i]) : 0;
                if (va < vb) return -1;
                if (va > vb) return 1;
            }
            return 0;
        }

        private static List<T> TryConvertCatalogList<T>(JavaScriptSerializer ser, Dictionary<string, object> data, string key)
        {
            // Round-trips the untyped value through JSON to build a typed list, letting the
            // serializer map dictionary keys onto properties. Any mismatch, such as an object
            // where an array is expected, throws inside and yields null, which callers treat as no
            // change.
            try
            {
                if (data == null || !data.ContainsKey(key) || data[key] == null) return null;
                string json = ser.Serialize(data[key]);
                return ser.Deserialize<List<T>>(json);
            }
            catch { return null; }
        }

        private static double GetDouble(Dictionary<string, object> dict, string key, double fallback)
        {
            // Formats the value with invariant culture and parses it back the same way, so a
            // deserialized 12.5 yields 12.5 whatever the machine locale. NumberStyles.Any also
            // accepts "1,250" as 1250; unparseable text returns fallback.
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return fallback;
            double val;
            return double.TryParse(Convert.ToString(dict[key], System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out val) ? val : fallback;
        }

        private static int GetInt(Dictionary<string, object> dict, string key, int fallback)
        {
            // Parses the value's default text as an int: a JSON 7 yields 7, while 7.5, words or
            // values beyond int range return fallback.
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return fallback;
            int val;
            return int.TryParse(dict[key].ToString(), out val) ? val : fallback;
        }

        private static bool GetBool(Dictionary<string, object> dict, string key, bool fallback)
        {
            // A JSON boolean is returned as is; otherwise the text must be true or false in any
            // case, so numbers such as 1 or 0 return fallback.
            if (dict == null || !dict.ContainsKey(key) || dict[key] == null) return fallback;
            if (dict[key] is bool) return (bool)dict[key];
            bool val;
            return bool.TryParse(dict[key].ToString(), out val) ? val : fallback;
        }

        public static bool ApplyPublicCatalogToConfig(AppConfig cfg, Dictionary<string, object> data, out bool configChanged, out bool sitesChanged, out string latestDesktopVersion, out string downloadFileUrl, out string updateNotes)
        {
            // Merges the catalog into cfg in place. Strings overwrite only when non-empty,
            // OnlineCount only when positive, lists only when they convert and are non-empty, and
            // numeric reseller settings only when their key is present. Returns false only for a
            // null cfg or data, with outputs left empty; otherwise true, even when nothing
            // changed.
            configChanged = false;
            sitesChanged = false;
            latestDesktopVersion = "";
            downloadFileUrl = "";
            updateNotes = "";
            if (cfg == null || data == null) return false;

            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = 10485760;
            // Config and site list are serialized before any change and again at the end; an
            // ordinal comparison of the snapshots sets configChanged and sitesChanged, so any
            // difference the serializer sees counts, including a Landing object created below.
            string cfgBefore = ser.Serialize(cfg);
            string sitesBefore = ser.Serialize(cfg.Sites ?? new List<WorkspaceSite>());

            string brandName = GetStr(data, "BrandName", "");
            if (!string.IsNullOrEmpty(brandName)) cfg.BrandName = brandName;
            string versionText = GetStr(data, "VersionText", "");
            if (!string.IsNullOrEmpty(versionText)) cfg.VersionText = versionText;
            string subtitle = GetStr(data, "Subtitle", "");
            if (!string.IsNullOrEmpty(subtitle)) cfg.Subtitle = subtitle;
            string studioUrl = GetStr(data, "StudioUrl", "");
            if (!string.IsNullOrEmpty(studioUrl)) cfg.StudioUrl = studioUrl;
            string whatsAppNumber = GetStr(data, "WhatsAppNumber", "");
            if (!string.IsNullOrEmpty(whatsAppNumber)) cfg.WhatsAppNumber = whatsAppNumber;
            string socialHandle = GetStr(data, "SocialHandle", "");
            if (!string.IsNullOrEmpty(socialHandle)) cfg.SocialHandle = socialHandle;
            // An OnlineCount that is zero, negative, absent or unparseable keeps the stored count.
            int onlineCount = GetInt(data, "OnlineCount", 0);
            if (onlineCount > 0) cfg.OnlineCount = onlineCount;

            // Landing is created when missing so its fields can be assigned; on such a config this
            // alone makes configChanged true.
            if (cfg.Landing == null) cfg.Landing = new LandingPageConfig();
            // The downloadFileUrl output is the catalog value when given, otherwise the URL
            // already stored in Landing, or empty when neither exists.
            downloadFileUrl = GetStr(data, "DownloadFileUrl", "");
            if (!string.IsNullOrEmpty(downloadFileUrl)) cfg.Landing.DownloadFileUrl = downloadFileUrl;
            else downloadFileUrl = cfg.Landing.DownloadFileUrl ?? "";
            string apkUrl = GetStr(data, "DownloadApkUrl", "");
            if (!string.IsNullOrEmpty(apkUrl)) cfg.Landing.DownloadApkUrl = apkUrl;
            // LatestDesktopVersion falls back to the catalog's VersionText, not cfg.VersionText;
            // when both are empty the output stays empty and Landing keeps its old value.
            latestDesktopVersion = GetStr(data, "LatestDesktopVersion", "");
            if (string.IsNullOrEmpty(latestDesktopVersion)) latestDesktopVersion = versionText;
            if (!string.IsNullOrEmpty(latestDesktopVersion)) cfg.Landing.LatestDesktopVersion = latestDesktopVersion;
            string apkVer = GetStr(data, "LatestAndroidVersion", "");
            if (!string.IsNullOrEmpty(apkVer)) cfg.Landing.LatestAndroidVersion = apkVer;
            // Unlike the other strings, a present non-null UpdateNotes always overwrites, so an
            // empty string clears the stored notes; when absent or null the output falls back to
            // the stored notes.
            if (data.ContainsKey("UpdateNotes") && data["UpdateNotes"] != null)
            {
                updateNotes = data["UpdateNotes"].ToString().Trim();
                cfg.Landing.UpdateNotes = updateNotes;
            }
            else
            {
                updateNotes = (cfg.Landing.UpdateNotes ?? "");
            }

            // Each list below is replaced as a whole, not merged; an empty or unconvertible array
            // in the catalog leaves the stored list as it was.
            List<PromptItem> prompts = TryConvertCatalogList<PromptItem>(ser, data, "Prompts");
            if (prompts != null && prompts.Count > 0) cfg.Prompts = prompts;

            List<TutorialItem> tutorials = TryConvertCatalogList<TutorialItem>(ser, data, "Tutorials");
            if (tutorials != null && tutorials.Count > 0) cfg.Tutorials = tutorials;

            List<AppPlusToolItem> tools = TryConvertCatalogList<AppPlusToolItem>(ser, data, "AppPlusTools");
            if (tools != null && tools.Count > 0) cfg.AppPlusTools = tools;

            List<AvatarEntry> avatars = TryConvertCatalogList<AvatarEntry>(ser, data, "Avatars");
            if (avatars != null && avatars.Count > 0) cfg.Avatars = avatars;

            List<ShopModuleItem> shopModules = TryConvertCatalogList<ShopModuleItem>(ser, data, "ShopModules");
            if (shopModules != null && shopModules.Count > 0) cfg.ShopModules = shopModules;

            List<AccessPlanItem> accessPlans = TryConvertCatalogList<AccessPlanItem>(ser, data, "AccessPlans");
            if (accessPlans != null && accessPlans.Count > 0) cfg.AccessPlans = accessPlans;

            List<AccessPlanItem> androidPlans = TryConvertCatalogList<AccessPlanItem>(ser, data, "AndroidPlans");
            if (androidPlans != null && androidPlans.Count > 0) cfg.AndroidPlans = androidPlans;

            List<AccessPlanItem> dualPlans = TryConvertCatalogList<AccessPlanItem>(ser, data, "DualPlans");
            if (dualPlans != null && dualPlans.Count > 0) cfg.DualPlans = dualPlans;

            List<ResellerMemberItem> resellers = TryConvertCatalogList<ResellerMemberItem>(ser, data, "Resellers");
            if (resellers != null && resellers.Count > 0) cfg.Resellers = resellers;

            string resBase = GetStr(data, "ResellerBaseUrl", "");
            if (!string.IsNullOrEmpty(resBase)) cfg.ResellerBaseUrl = resBase;

            // These keys are gated on presence, and the current value is the fallback, so a
            // present but unparseable value leaves the setting unchanged.
            if (data.ContainsKey("ResellerNormalPrice")) cfg.ResellerNormalPrice = GetDouble(data, "ResellerNormalPrice", cfg.ResellerNormalPrice);
            if (data.ContainsKey("ResellerPromoEnabled")) cfg.ResellerPromoEnabled = GetBool(data, "ResellerPromoEnabled", cfg.ResellerPromoEnabled);
            if (data.ContainsKey("ResellerPromoPrice")) cfg.ResellerPromoPrice = GetDouble(data, "ResellerPromoPrice", cfg.ResellerPromoPrice);
            string promoCode = GetStr(data, "ResellerPromoCode", "");
            if (!string.IsNullOrEmpty(promoCode)) cfg.ResellerPromoCode = promoCode;
            string promoLabel = GetStr(data, "ResellerPromoLabel", "");
            if (!string.IsNullOrEmpty(promoLabel)) cfg.ResellerPromoLabel = promoLabel;
            string commType = GetStr(data, "ResellerCommissionType", "");
            if (!string.IsNullOrEmpty(commType)) cfg.ResellerCommissionType = commType;
            if (data.ContainsKey("ResellerCommissionPercent")) cfg.ResellerCommissionPercent = GetDouble(data, "ResellerCommissionPercent", cfg.ResellerCommissionPercent);
            if (data.ContainsKey("ResellerCommissionFixed")) cfg.ResellerCommissionFixed = GetDouble(data, "ResellerCommissionFixed", cfg.ResellerCommissionFixed);
            if (data.ContainsKey("ResellerMinWithdraw")) cfg.ResellerMinWithdraw = GetInt(data, "ResellerMinWithdraw", cfg.ResellerMinWithdraw);

            // Sites are merged by Id, compared ignoring case, instead of replaced, so local sites
            // and their profiles are kept.
            List<WorkspaceSite> sites = TryConvertCatalogList<WorkspaceSite>(ser, data, "Sites");
            if (sites != null && sites.Count > 0)
            {
                List<WorkspaceSite> current = cfg.Sites ?? new List<WorkspaceSite>();
                Dictionary<string, WorkspaceSite> byId = new Dictionary<string, WorkspaceSite>(StringComparer.OrdinalIgnoreCase);
                // Indexes local sites by Id; when ids repeat the first one wins, and sites with a
                // null or empty Id are not indexed.
                foreach (var s in current)
                {
                    if (s != null && !string.IsNullOrEmpty(s.Id) && !byId.ContainsKey(s.Id))
                        byId[s.Id] = s;
                }

                List<WorkspaceSite> merged = new List<WorkspaceSite>();
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The result follows catalog order, and catalog entries with no Id or a repeated
                // Id are dropped; for example local [A, B] and catalog [b, C] give [B updated, C,
                // A].
                foreach (var src in sites)
                {
                    if (src == null || string.IsNullOrEmpty(src.Id) || seen.Contains(src.Id)) continue;
                    seen.Add(src.Id);
                    WorkspaceSite existing;
                    // A matched local site keeps its own object and profiles; only non-empty
                    // catalog fields overwrite its name, URL, group, icon and badge color.
                    if (byId.TryGetValue(src.Id, out existing))
                    {
                        if (!string.IsNullOrEmpty(src.Name)) existing.Name = src.Name;
                        if (!string.IsNullOrEmpty(src.Url)) existing.Url = src.Url;
                        if (!string.IsNullOrEmpty(src.Group)) existing.Group = src.Group;
                        if (!string.IsNullOrEmpty(src.IconFile)) existing.IconFile = src.IconFile;
                        if (!string.IsNullOrEmpty(src.BadgeColor)) existing.BadgeColor = src.BadgeColor;
                        // A matched site with no profiles takes the catalog's profiles, or else
                        // one generated profile whose Id is the site Id plus "_1" and whose name
                        // is the site name plus " 1".
                        if (existing.Profiles == null || existing.Profiles.Count == 0)
                        {
                            if (src.Profiles != null && src.Profiles.Count > 0) existing.Profiles = src.Profiles;
                            else existing.Profiles = new List<ProfileItem> { new ProfileItem { Id = existing.Id + "_1", Name = existing.Name + " 1" } };
                        }
                        merged.Add(existing);
                    }
                    else
                    {
                        // A new catalog site without profiles gets the same single default
                        // profile; a null Name falls back to the Id for its label.
                        if (src.Profiles == null || src.Profiles.Count == 0)
                        {
                            src.Profiles = new List<ProfileItem> { new ProfileItem { Id = src.Id + "_1", Name = (src.Name ?? src.Id) + " 1" } };
                        }
                        merged.Add(src);
                    }
                }
                // Local sites whose Id the catalog did not list are appended after the catalog
                // ones, so a site with an Id is kept even when the catalog omits it; local entries
                // without an Id are not carried over.
                foreach (var s in current)
                {
                    if (s != null && !string.IsNullOrEmpty(s.Id) && !seen.Contains(s.Id))
                    {
                        merged.Add(s);
                    }
                }
                cfg.Sites = merged;
            }

            // Second snapshot, compared with the first one above.
            string cfgAfter = ser.Serialize(cfg);
            string sitesAfter = ser.Serialize(cfg.Sites ?? new List<WorkspaceSite>());
            configChanged = !string.Equals(cfgBefore, cfgAfter, StringComparison.Ordinal);
            sitesChanged = !string.Equals(sitesBefore, sitesAfter, StringComparison.Ordinal);
            return true;
        }

        public static bool CheckWorkerHasGoogleOAuthSync(AppConfig cfg)
        {
            // Probes the worker health endpoint with a 6-second limit and reports whether it
            // advertises has_google_oauth. No worker, a timeout, an HTTP error or bad JSON all
            // return false; a JSON null reply also gives false through GetBool.
            if (!HasCloudflareWorker(cfg)) return false;
            try
            {
                try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; } catch { }
                string endpoint = NormalizeWorkerBase(cfg.CloudflareWorkerUrl) + "/api/health?t=" + DateTime.UtcNow.Ticks;
                var req = (HttpWebRequest)WebRequest.Create(endpoint);
                req.Method = "GET";
                req.Accept = "application/json";
                req.Timeout = 6000;

                using (var response = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var ser = new JavaScriptSerializer();
                    var parsed = ser.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    return GetBool(parsed, "has_google_oauth", false);
                }
            }
            catch
            {
                return false;
            }
        }

        private static GoogleOAuthResult PerformWorkerWebOAuth(AppConfig cfg)
        {
            // The worker owns the Google client here: the browser opens the worker's start URL, a
            // one-time ticket comes back on a loopback callback, and the ticket is claimed from
            // the worker for email, name and ID token. Callers must have checked
            // HasCloudflareWorker, because cfg is used without a null test.
            GoogleOAuthResult res = new GoogleOAuthResult { Success = false };
            string workerBase = NormalizeWorkerBase(cfg.CloudflareWorkerUrl);

            // A worker without Google sign-in support yields the same NO_CLIENT_ID code used when
            // neither a client id nor a worker exists.
            if (!CheckWorkerHasGoogleOAuthSync(cfg))
            {
                res.Error = "NO_CLIENT_ID";
                return res;
            }

            // Takes a free loopback port from the OS and builds the callback prefix on it;
            // HttpListener prefixes must end with a slash.
            int port = GetFreeLoopbackPort();
            string redirectUri = "http://127.0.0.1:" + port + "/oauth2callback/";
            // Sixteen random bytes give a 22-character state that the callback must echo exactly,
            // tying the reply to this attempt.
            string appState = RandomUrlSafe(16);
            HttpListener listener = new HttpListener();

            try
            {
                listener.Prefixes.Add(redirectUri);
                listener.Start();

                // Opening the URL through the shell launches the default browser; the listener is
                // already started, so the callback cannot arrive before anything listens.
                string authUrl = workerBase + "/api/oauth/google/start?platform=desktop&port=" + port + "&state=" + Uri.EscapeDataString(appState);
                Process.Start(new ProcessStartInfo { FileName = authUrl, UseShellExecute = true });

                // Waits up to 120000 ms, two minutes, for one request under the callback path; on
                // timeout the finally block stops the listener, abandoning the pending wait.
                IAsyncResult ar = listener.BeginGetContext(null, null);
                if (!ar.AsyncWaitHandle.WaitOne(120000))
                {
                    res.Error = "Login Google melebihi batas waktu 2 menit.";
                    return res;
                }

                HttpListenerContext ctx = listener.EndGetContext(ar);
                // QueryString returns null for absent keys, so a callback without a ticket or
                // state fails the checks below.
                string ticket = ctx.Request.QueryString["ticket"];
                string callbackState = ctx.Request.QueryString["state"];
                string error = ctx.Request.QueryString["error"];

                // The confirmation page is written and the response closed before the query is
                // checked, so the browser tab gets a reply even for cancelled or mismatched
                // callbacks.
                string html = "<html><body style='background:#090d16;color:#fff;font-family:Segoe UI;text-align:center;padding:50px;'><h2>Login Google Selesai</h2><p>Anda dapat menutup tab browser ini dan kembali ke aplikasi desktop <strong>Jarvis AI Studio</strong>.</p></body></html>";
                byte[] buf = Encoding.UTF8.GetBytes(html);
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.ContentLength64 = buf.Length;
                ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                ctx.Response.OutputStream.Close();

                // An error parameter, a missing ticket or a state that differs from appState ends
                // the flow; the provider's error text is passed through, otherwise a
                // cancelled-login message is set.
                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(ticket) || callbackState != appState)
                {
                    res.Error = string.IsNullOrEmpty(error) ? "Login Google dibatalkan." : error;
                    return res;
                }

                var claimPayload = new Dictionary<string, object>
                {
                    { "ticket", ticket }
                };
                // The ticket is claimed through PostSync on this same thread; success needs the
                // claim's success flag, a data object and a non-empty email, which is lower-cased.
                ApiResult claim = PostSync(workerBase + "/api/oauth/google/claim", claimPayload);
                if (claim != null && claim.Success && claim.Data != null)
                {
                    res.Email = GetStr(claim.Data, "email", "").ToLowerInvariant();
                    res.Name = GetStr(claim.Data, "name", "");
                    res.IdToken = GetStr(claim.Data, "id_token", "");
                    res.Success = !string.IsNullOrEmpty(res.Email);
                    return res;
                }
                res.Error = claim != null ? claim.Message : "Gagal memverifikasi sesi Google lewat galvetro.com.";
            }
            catch (Exception ex)
            {
                res.Error = "Kendala Google OAuth: " + ex.Message;
            }
            finally
            {
                // Stop and Close run on every exit, including early returns, releasing the port;
                // their own exceptions are ignored.
                try { listener.Stop(); } catch { }
                try { listener.Close(); } catch { }
            }

            return res;
        }

        public static Task<GoogleOAuthResult> PerformGoogleOAuthAsync(AppConfig cfg)
        {
            // Chooses among three routes: with a client id, an authorization-code flow with PKCE
            // against Google directly; with no client id but a worker, PerformWorkerWebOAuth; with
            // neither, the NO_CLIENT_ID error code.
            return Task.Run(() =>
            {
                GoogleOAuthResult res = new GoogleOAuthResult { Success = false };

                string clientId = (cfg != null && cfg.GoogleOAuthClientId != null) ? cfg.GoogleOAuthClientId.Trim() : "";
                if (string.IsNullOrEmpty(clientId))
                {
                    if (HasCloudflareWorker(cfg))
                    {
                        return PerformWorkerWebOAuth(cfg);
                    }
                    res.Error = "NO_CLIENT_ID";
                    return res;
                }

                try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; } catch { }

                // Port and PKCE values are created before the try block, so an exception here
                // faults the returned task instead of becoming an Error string.
                int port = GetFreeLoopbackPort();
                string redirectUri = "http://127.0.0.1:" + port + "/oauth2callback/";

                // The verifier is 48 random bytes encoded as 64 URL-safe characters; the challenge
                // is the unpadded base64url SHA-256 of its ASCII bytes, matching method S256. The
                // same verifier must be sent with the code exchange, whichever route performs it.
                string verifier = RandomUrlSafe(48);
                string challenge = Base64UrlNoPad(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                string state = RandomUrlSafe(16);

                HttpListener listener = new HttpListener();
                try
                {
                    listener.Prefixes.Add(redirectUri);
                    listener.Start();

                    // The openid, email and profile scopes request an ID token plus the user's
                    // email and name; prompt=select_account makes Google show its account chooser.
                    string authUrl = "https://accounts.google.com/o/oauth2/v2/auth" +
                                     "?client_id=" + Uri.EscapeDataString(clientId) +
                                     "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                                     "&response_type=code" +
                                     "&scope=" + Uri.EscapeDataString("openid email profile") +
                                     "&code_challenge=" + Uri.EscapeDataString(challenge) +
                                     "&code_challenge_method=S256" +
                                     "&prompt=select_account" +
                                     "&state=" + Uri.EscapeDataString(state);

                    Process.Start(new ProcessStartInfo { FileName = authUrl, UseShellExecute = true });

                    IAsyncResult ar = listener.BeginGetContext(null, null);
                    // Same two-minute wait as the worker flow; on timeout the finally block stops
                    // the listener.
                    bool signaled = ar.AsyncWaitHandle.WaitOne(120000);
                    if (!signaled)
                    {
                        res.Error = "Login Google melebihi batas waktu 2 menit.";
                        return res;
                    }

                    HttpListenerContext ctx = listener.EndGetContext(ar);
                    string code = ctx.Request.QueryString["code"];
                    string respondState = ctx.Request.QueryString["state"];
                    string error = ctx.Request.QueryString["error"];

                    string html = "<html><body style='background:#090d16;color:#fff;font-family:Segoe UI;text-align:center;padding:50px;'><h2>Login Google Selesai</h2><p>Anda dapat menutup tab browser ini dan kembali ke aplikasi desktop <strong>Jarvis AI Studio</strong>.</p></body></html>";
                    byte[] buf = Encoding.UTF8.GetBytes(html);
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    ctx.Response.ContentLength64 = buf.Length;
                    ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                    ctx.Response.OutputStream.Close();

                    // Same rule as the worker flow, except the provider's error text is prefixed
                    // with "Google OAuth: ".
                    if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code) || respondState != state)
                    {
                        res.Error = string.IsNullOrEmpty(error) ? "Login Google dibatalkan." : "Google OAuth: " + error;
                        return res;
                    }

                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    // cfg is non-null here, because a non-empty client id required it.
                    string clientSecret = (cfg.GoogleOAuthClientSecret ?? "").Trim();

                    // With a client secret the code is exchanged directly at Google's token
                    // endpoint; without one the exchange needs a worker; with neither, control
                    // reaches the final error message.
                    if (!string.IsNullOrEmpty(clientSecret))
                    {
                        // Skenario OPSI A (Lokal punya Client Secret): Tukar Access Token di Lokal
                        string bodyParams = "code=" + Uri.EscapeDataString(code) +
                                            "&client_id=" + Uri.EscapeDataString(clientId) +
                                            "&client_secret=" + Uri.EscapeDataString(clientSecret) +
                                            "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                                            "&code_verifier=" + Uri.EscapeDataString(verifier) +
                                            "&grant_type=authorization_code";
                        // The form body carries the exact redirect_uri used for authorization and
                        // the PKCE verifier; the token endpoint rejects the code if either
                        // differs.
                        byte[] postData = Encoding.ASCII.GetBytes(bodyParams);

                        var tokenReq = (HttpWebRequest)WebRequest.Create("https://oauth2.googleapis.com/token");
                        tokenReq.Method = "POST";
                        tokenReq.ContentType = "application/x-www-form-urlencoded";
                        tokenReq.ContentLength = postData.Length;
                        using (var reqStream = tokenReq.GetRequestStream()) reqStream.Write(postData, 0, postData.Length);

                        using (var resp = (HttpWebResponse)tokenReq.GetResponse())
                        using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            var parsed = ser.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                            // The ID token is kept even without an access token; email and name
                            // come from the userinfo endpoint, not from decoding the ID token.
                            // With an empty access token the method falls through to the final
                            // error message.
                            string accessToken = GetStr(parsed, "access_token", "");
                            res.IdToken = GetStr(parsed, "id_token", "");

                            if (!string.IsNullOrEmpty(accessToken))
                            {
                                // Ambil profil user dari Google
                                var infoReq = (HttpWebRequest)WebRequest.Create("https://www.googleapis.com/oauth2/v3/userinfo");
                                // The access token goes in a Bearer Authorization header; success
                                // again needs a non-empty email, lower-cased as in the worker
                                // routes.
                                infoReq.Headers["Authorization"] = "Bearer " + accessToken;
                                using (var infoResp = (HttpWebResponse)infoReq.GetResponse())
                                using (var infoReader = new StreamReader(infoResp.GetResponseStream(), Encoding.UTF8))
                                {
                                    var infoParsed = ser.Deserialize<Dictionary<string, object>>(infoReader.ReadToEnd());
                                    res.Email = GetStr(infoParsed, "email", "").ToLowerInvariant();
                                    res.Name = GetStr(infoParsed, "name", "");
                                    res.Success = !string.IsNullOrEmpty(res.Email);
                                    return res;
                                }
                            }
                        }
                    }
                    else if (HasCloudflareWorker(cfg))
                    {
                        // Skenario OPSI B (Operator Tanpa Client Secret): Tukar Code via Cloudflare Worker /api/oauth/google
                        string endpoint = NormalizeWorkerBase(cfg.CloudflareWorkerUrl) + "/api/oauth/google";
                        // The worker receives the code, the same loopback redirect_uri and the
                        // PKCE verifier that the exchange needs, plus the device id; its reply is
                        // read like the ticket claim in the worker flow.
                        var payload = new Dictionary<string, object>
                        {
                            { "code", code },
                            { "redirect_uri", redirectUri },
                            { "code_verifier", verifier },
                            { "device_id", (cfg != null) ? cfg.DeviceId ?? "" : "" }
                        };

                        ApiResult workerResp = PostSync(endpoint, payload);
                        if (workerResp != null && workerResp.Success && workerResp.Data != null)
                        {
                            res.Email = GetStr(workerResp.Data, "email", "").ToLowerInvariant();
                            res.Name = GetStr(workerResp.Data, "name", "");
                            res.IdToken = GetStr(workerResp.Data, "id_token", "");
                            res.Success = !string.IsNullOrEmpty(res.Email);
                            return res;
                        }
                        else
                        {
                            // The worker's own message is passed on when a reply object exists.
                            res.Error = workerResp != null ? workerResp.Message : "Gagal menukar token Google lewat Worker.";
                            return res;
                        }
                    }

                    // Reached when neither a client secret nor a worker is configured, or when
                    // Google's token reply held no access token.
                    res.Error = "Isi Google Client Secret atau URL Cloudflare Worker di Admin untuk menukar token Google.";
                }
                catch (Exception ex)
                {
                    // Failures inside the try, including listener start errors and HTTP errors
                    // from Google's endpoints, become an Error string.
                    res.Error = "Kendala Google OAuth: " + ex.Message;
                }
                finally
                {
                    // Stop and Close run on every exit path, including the early returns above;
                    // their own exceptions are ignored.
                    try { listener.Stop(); } catch { }
                    try { listener.Close(); } catch { }
                }

                return res;
            });
        }

        private static int GetFreeLoopbackPort()
        {
            // Binding to port 0 lets the OS choose a free loopback port, which is read and then
            // released so HttpListener can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string RandomUrlSafe(int byteCount)
        {
            // Fills the buffer from the cryptographic random generator and encodes it unpadded, so
            // n bytes give ceil(4n/3) characters: 16 give 22 and 48 give 64.
            byte[] buffer = new byte[byteCount];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(buffer);
            return Base64UrlNoPad(buffer);
        }

        private static string Base64UrlNoPad(byte[] data)
        {
            // Converts standard base64 to the URL-safe alphabet and drops padding: "+" becomes
            // "-", "/" becomes "_", and a 16-byte input loses its two trailing "=" signs.
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }
}
