namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Which detail OpenSslWrapper.shim_get_certificate_info returns for a certificate. The value
    /// is passed as an int, so the numbers are fixed and the native shim must use the same ones:
    /// 0 is the subject name, 1 is the SHA-256 fingerprint of the DER as hex.
    /// </summary>
    public enum CertificateInfoType
    {
        Subject = 0,
        FingerprintSha256 = 1
    }
}
