/*
 * Wraps RestClient's Execute and ExecuteTaskAsync so that each request is announced to
 * OperationsNotify before it is sent and reported after it returns. The outcome is Success only
 * when IsSuccessful holds, meaning the request completed with a status from 200 to 299. Anything
 * else is reported as Fail.
 */
using System;
using System.Threading.Tasks;
using DotNetUtils.Interfaces;
using RestSharp;

namespace DRCommon
{
    /// <summary>
    /// A RestClient that reports every request to OperationsNotify: Begin, then Success or Fail,
    /// keyed by the request's resource without its query.
    /// </summary>
    public class RestClientEx : RestClient
    {
        public RestClientEx(string baseUrl) : base(baseUrl)
        {
        }

        /// <summary>
        /// When this is null, requests run with no reports.
        /// </summary>
        public IOperationsNotify OperationsNotify { get; set; }

        private static string Key(IRestRequest request)
        {
            var resource = request.Resource ?? "";
            var idx = resource.IndexOf('?');
            // "items/5?x=1" becomes "items/5", and a null resource becomes "", so one endpoint
            // shares a key whatever its query.
            return idx < 0 ? resource : resource.Substring(0, idx);
        }

        private IRestResponse Report(IRestRequest request, IRestResponse response)
        {
            if (response.IsSuccessful())
            {
                OperationsNotify?.Success(Key(request));
            }
            else
            {
                OperationsNotify?.Fail(Key(request));
            }
            return response;
        }

        public override IRestResponse Execute(IRestRequest request)
        {
            OperationsNotify?.Begin(Key(request));
            // If base.Execute throws, Begin has been reported but no Success or Fail follows.
            return Report(request, base.Execute(request));
        }

        public override async Task<IRestResponse> ExecuteTaskAsync(IRestRequest request)
        {
            OperationsNotify?.Begin(Key(request));
            return Report(request, await base.ExecuteTaskAsync(request));
        }
    }
}
