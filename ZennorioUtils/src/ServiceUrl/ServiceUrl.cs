using System;

namespace Zennorio.Utils
{
    /// <summary>
    /// The one place that reads the setting pointing the maker's online services elsewhere: the
    /// environment variable ZENNORIO_SERVICE_URL (e.g. "http://127.0.0.1:8765/"). When it is set,
    /// "https://uploads.example/pullingtest/v1/" becomes "http://127.0.0.1:8765/uploads.example/pullingtest/v1/";
    /// when it is not set, every address stays as the code gives it.
    /// </summary>
    public static class ServiceUrl
    {
        public const string EnvironmentVariable = "ZENNORIO_SERVICE_URL";

        public static string Resolve(string url)
        {
            var baseUrl = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile)
                return url;
            return baseUrl.Trim().TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
        }
    }
}
