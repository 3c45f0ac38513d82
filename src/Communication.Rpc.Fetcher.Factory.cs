using System;
using System.Threading.Tasks;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public struct AuthorizationHeader
    {
        public string Authorization { get; set; }
    }

    public interface IRestFetcher : IDisposable
    {
        void Connect();

        void ResetConnection();

        /// <summary>
        /// location is "GET:" or "POST:" followed by the path and query; a non-null data is sent as the JSON body.
        /// </summary>
        TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout) where TOut : new();

        Task UploadAsync(string location, string filePath, AuthorizationHeader header);
    }
}
