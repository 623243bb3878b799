namespace CyveTor.Client.ServerCommunication.V3
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using Oblatix.CyveTor.Common.ServerHttp;
    using Resources;

    public partial class ServerApiV3 : IDisposable
    {
        /// <summary>
        /// The etag goes as If-None-Match; a 304 answer means the combinations are unchanged and
        /// gives a list without combinations.
        /// </summary>
        public async Task<ServerTagCombinationList> GetTagSourceAsync(string etag, CancellationToken cancellationToken)
        {
            var home = await GetHomeAsync(cancellationToken).ConfigureAwait(false);

            var url = home.Resource.Links.Url("cyvetor/tagsource");
            if (url == null)
            {
                throw new InvalidOperationException("Tag source link not present.");
            }

            var request = CreateApiRequest(HttpMethod.Get, url).DisableEnsureSuccessStatusCode(true);
            if (etag != null)
            {
                request.AddHeader(new KeyValuePair<string, string>("If-None-Match", etag));
            }

            var response = await _sender.SendAsync<ServerTagCombinationList>(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                return new ServerTagCombinationList { ETag = etag };
            }

            response.EnsureSuccessStatusCode();
            return response.Resource;
        }

        public void Dispose()
        {
            _sender.Dispose();
        }
    }
}
