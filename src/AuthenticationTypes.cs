namespace PriraTor.Connectors.ObjectiveWebTalkPlus
{
    /// <summary>
    /// How EcmHttpClientFactory signs in: Basic user name and password, explicit Windows
    /// credentials, or the identity the process runs under.
    /// </summary>
    public enum AuthenticationTypes
    {
        Basic,
        Windows,
        WindowsPassThrough
    }
}
