using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using RestSharp;

namespace DRCommon
{
    /// <summary>
    /// Decides from an upload's response body whether the upload succeeded.
    /// </summary>
    public delegate bool GenericFileUploadResult(string stringContent);

    public static class RestUtils
    {
        /// <summary>
        /// One form-data part holding a plain value under the given name.
        /// </summary>
        public static HttpContent AddContentDispositionParam(string value, string name)
        {
            var content = new StringContent(value ?? "");
            content.Headers.ContentType = null;
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"" + name + "\"" };
            return content;
        }

        public static bool IsSuccessful(this IRestResponse response)
        {
            return response.ResponseStatus == ResponseStatus.Completed && (int)response.StatusCode >= 200 && (int)response.StatusCode <= 299;
        }

        /// <summary>
        /// True when the response has the expected status and a non-empty body.
        /// </summary>
        public static bool HttpIsNonEmptySuccess(this IRestResponse response, HttpStatusCode expected)
        {
            return response.StatusCode == expected && !string.IsNullOrWhiteSpace(response.Content);
        }
    }

    public static class ExcelUtils
    {
        public static List<string> EXCEL_EXT_WILDCARDS = new List<string> { "*.xlsx", "*.xlsm", "*.xlsb", "*.xls" };

        public static bool IsExcelFile(string file)
        {
            var ext = Path.GetExtension(file);
            return !string.IsNullOrEmpty(ext) && EXCEL_EXT_WILDCARDS.Exists(w => w.Substring(1).CmpNoCase(ext));
        }
    }
}
