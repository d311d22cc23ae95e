/*
 * Builds an EcmHttpClient from ConnectionOptions by configuring an EcmHttpClientHandler for the
 * network layer and, for Basic authentication only, a separate authentication handler; the
 * authentication type decides which of the two carries the credentials.
 */
using System.Net;
using PriraTor.ObjectiveEcmApi;
using Microsoft.Extensions.Logging;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus
{
    internal static class EcmHttpClientFactory
    {
        public static EcmHttpClient Create(ILogger logger, ConnectionOptions options)
        {
            var network_handler = new EcmHttpClientHandler(logger);
            network_handler.IgnoreSslCertificateErrors = options.IgnoreSslCertificateErrors;

            // Stays null unless Basic is chosen; an AuthenticationType matching none of the cases
            // leaves both handlers at their defaults.
            AuthenticationHandler auth_handler = null;
            switch (options.AuthenticationType)
            {
                case AuthenticationTypes.Basic:
                    auth_handler = new BasicAuthenticationHandler(logger)
                    {
                        Username = options.UserName,
                        Password = options.Password
                    };
                    break;
                case AuthenticationTypes.Windows:
                    // Explicit domain credentials replace the process identity here, whereas
                    // pass-through below sends the current user's credentials.
                    network_handler.UseDefaultCredentials = false;
                    network_handler.Credentials = new NetworkCredential
                    {
                        Domain = options.Domain,
                        UserName = options.UserName,
                        Password = options.Password
                    };
                    break;
                case AuthenticationTypes.WindowsPassThrough:
                    network_handler.UseDefaultCredentials = true;
                    break;
            }

            return new EcmHttpClient(options.ServerUrl, logger, network_handler, auth_handler);
        }
    }
}
