/*
 * Makes a WebClient whose requests pass through NetworkPolicy, take the downloader's shared proxy
 * when one is set, decompress gzip or deflate, and give up after 15 seconds.
 */
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Diagnostics;
using System;
using System.Net;
namespace Calvomex.ModManager.Services
{
    public sealed class AppWebClient : WebClient
    {
        private const int TimeoutMs = 15000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            var proxy = Downloader.SharedProxy;
            var request = NetworkPolicy.Apply(base.GetWebRequest(address));
            if (request is HttpWebRequest http)
            {
                // A null shared proxy leaves the request's default proxy in place.
                if (proxy != null) http.Proxy = proxy;
                http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                http.Timeout = TimeoutMs;
                http.ReadWriteTimeout = TimeoutMs;
            }
            return request;
        }
    }
}
