/*
 * Builds the four SAT clients. Each one gets its own freshly configured HttpClientHandler.
 */
namespace ControlCfdiFiscal.Services
{
    /// <summary>Live SAT transport factory.</summary>
    internal static class SatClientFactory
    {
        /// <summary>
        /// Redirects, cookies, automatic decompression, proxies and default credentials are all
        /// off. Server certificate revocation is checked. The response header limit is set in
        /// kilobytes, so 32 means 32 KB.
        /// </summary>
        static HttpClientHandler Handler() => new()
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            UseDefaultCredentials = false,
            Credentials = null,
            UseProxy = false,
            ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual,
            CheckCertificateRevocationList = true,
            MaxResponseHeadersLength = 32,
        };
        internal static SatAuthenticationClient Authentication() => new(Handler());
        internal static ExperimentalSatSubmissionClient Submission() => new(Handler());
        internal static ExperimentalSatVerificationClient Verification() => new(Handler());
        internal static ExperimentalSatPackageClient Package() => new(Handler());
    }
}
