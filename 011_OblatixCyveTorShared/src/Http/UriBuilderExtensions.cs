using System;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Shared.Http
{
    public static partial class UriBuilderExtensions
    {
        /// <summary>
        /// Appends name=value to the query, both escaped; returns the same builder.
        /// </summary>
        public static UriBuilder WithQueryParameter(this UriBuilder uriBuilder, string name, string value)
        {
            var query = uriBuilder.Query.TrimStart('?');
            var parameter = QueryStringHelper.UrlEncode(name) + "=" + QueryStringHelper.UrlEncode(value);
            uriBuilder.Query = query.Length == 0 ? parameter : query + "&" + parameter;
            return uriBuilder;
        }
    }
}
