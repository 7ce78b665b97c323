using System.Net;
using System.Net.Http;

namespace FlashView.App.Services;

/// <summary>The HTTP handler of the program's web calls: the system proxy with the Windows credentials.</summary>
internal static class ProxyHttp
{
    public static HttpMessageHandler CreateHandler() => new HttpClientHandler
    {
        UseProxy = true,
        DefaultProxyCredentials = CredentialCache.DefaultNetworkCredentials,
    };
}
