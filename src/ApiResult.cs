using System.Collections.Generic;

namespace DordaNo
{
    public class ApiResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }
        public Dictionary<string, object> Data { get; set; }
    }
}
