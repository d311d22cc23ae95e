/*
 * HTTP handler that adds TLS versions and sends server certificate checks through a callback that
 * logs and rejects failing certificates unless IgnoreSslCertificateErrors is set.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus
{
    public class EcmHttpClientHandler : HttpClientHandler
    {
        private ILogger Logger { get; }

        public bool IgnoreSslCertificateErrors { get; set; }

        public EcmHttpClientHandler(ILogger logger)
        {
            Logger = logger;

            // ServicePointManager.SecurityProtocol is process-wide, so these OR operations add TLS
            // 1.1 and 1.2 for every connection without removing protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            ServerCertificateCustomValidationCallback = ValidateSslCertificate;
        }

        private bool ValidateSslCertificate(object sender, X509Certificate certificate, X509Chain chain, 
            System.Net.Security.SslPolicyErrors ssl_policy_errors)
        {
            // The flag is read on each handshake, so setting it after construction still works; a
            // certificate with no policy errors is accepted either way.
            if (ssl_policy_errors != System.Net.Security.SslPolicyErrors.None && !IgnoreSslCertificateErrors)
            {
                Logger.LogWarning("SSL certificate validation failed: Error={Errors} Certificate={CertificateInfo}", 
                    ssl_policy_errors, certificate.ToString(false));
                return false;
            }

            return true;
        }
    }
}
