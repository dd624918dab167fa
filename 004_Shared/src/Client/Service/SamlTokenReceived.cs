namespace Shared.Client.Service
{
    /// <summary>
    /// A SAML response has arrived from the identity provider.
    /// </summary>
    public delegate void SamlTokenReceived(SamlTokenContract contract);
}
