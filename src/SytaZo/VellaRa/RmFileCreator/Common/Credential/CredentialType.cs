namespace SytaZo.VellaRa.RmFileCreator.Common.Credential
{
    /// <summary>
    /// Win32 CRED_TYPE values of a stored credential.
    /// </summary>
    public enum CredentialType : int
    {
        Generic = 1,
        DomainPassword = 2,
        DomainCertificate = 3,
        DomainVisiblePassword = 4,
        GenericCertificate = 5,
        DomainExtended = 6,
    }
}
