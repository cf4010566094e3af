/*
 * Plain data carriers for backend replies: a generic result with success flag, message, error code
 * and a free-form data map; the active environment's endpoints and config; the signed-in user and
 * plan; the plans catalog; referral overrides and store tokens; and what a catalog sync reports.
 * None of them holds logic, so whatever code fills them decides which fields are set.
 */
using System.Collections.Generic;


namespace DordaNo
{
    public class ApiResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }
        /// <summary>
        /// Untyped map, so readers cast each value themselves.
        /// </summary>
        public Dictionary<string, object> Data { get; set; }
    }

    /// <summary>The backend of the active environment: its API URL, worker URL and config.</summary>
    public class ApiEnvironmentConfig
    {
        public string Name { get; set; }
        public string ApiUrl { get; set; }
        public string WorkerUrl { get; set; }
        public AppConfig Config { get; set; }
    }

    public class ApiWhoAmIResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public ApiWhoAmIUser User { get; set; }
        public string PlanCode { get; set; }
        public ApiWhoAmIPlan Plan { get; set; }
    }

    public class ApiWhoAmIUser
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string LicenseCode { get; set; }
        public bool IsPro { get; set; }
    }

    public class ApiWhoAmIPlan
    {
        public string Name { get; set; }
    }

    /// <summary>The public catalog: plans and the rest of what the studio shows.</summary>
    public class ApiProductsResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Plans stay an untyped map; each value must be cast by the reader.
        /// </summary>
        public Dictionary<string, object> Plans { get; set; }
    }

    public class ApiExtrasResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public Dictionary<string, object> ReferralLinkOverrides { get; set; }
        /// <summary>
        /// Each store token is its own untyped key/value map.
        /// </summary>
        public List<Dictionary<string, object>> StoreTokens { get; set; }
    }

    public class CatalogSyncResult
    {
        public int Added { get; set; }
        public int Updated { get; set; }
        public bool SitesChanged { get; set; }
        public string LatestDesktopVersion { get; set; }
        public string DownloadFileUrl { get; set; }
        public string UpdateNotes { get; set; }
    }
}
