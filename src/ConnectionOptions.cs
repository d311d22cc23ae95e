/*
 * Connection settings read by EcmHttpClientFactory.Create, where Domain, UserName and Password are
 * used only by the authentication types that need them.
 */
using System;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus
{
    public class ConnectionOptions
    {
        public Uri ServerUrl { get; set; }
        public AuthenticationTypes AuthenticationType { get; set; }
        public string Domain { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IgnoreSslCertificateErrors { get; set; }
    }
}
