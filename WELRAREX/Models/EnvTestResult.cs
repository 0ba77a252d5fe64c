/*
 * Result of an environment check: both factories keep the info text and raw data, and only
 * NewSuccessResult lets info be left out.
 */
namespace WELRAREX.Models
{
    public class EnvTestResult
    {
        public bool Success { get; set; }
        public string Info { get; set; }
        public string RawData { get; set; }

        public static EnvTestResult NewSuccessResult(string info = null, string rawData = null)
        {
            return new EnvTestResult() {Success = true, Info = info, RawData = rawData};
        }

        public static EnvTestResult NewFailResult(string info, string rawData=null)
        {
            return new EnvTestResult() {Success = false, Info = info, RawData = rawData };
        }
    }
}
