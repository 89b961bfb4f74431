/*
 * Holds one credential read from the Windows store as a read-only snapshot. The constructor copies
 * the user name and password out of a CredentialInfo, so later changes to that mutable object do
 * not reach this instance.
 */
namespace SytaZo.VellaRa.RmFileCreator.Common.Credential
{
    public class Credential
    {
        private readonly string _applicationName;
        private readonly string _userName;
        private readonly string _password;
        private readonly CredentialType _credentialType;
        public CredentialType CredentialType { get { return _credentialType; } }

        public string ApplicationName { get { return _applicationName; } }

        public string UserName { get { return _userName; } }

        public string Password { get { return _password; } }

        /// <summary>
        /// Reads both properties of credentialInfo without a check, so a null argument throws
        /// NullReferenceException.
        /// </summary>
        public Credential(CredentialType credentialType, string applicationName, CredentialInfo credentialInfo)
        {
            _applicationName = applicationName;
            _userName = credentialInfo.UserName;
            _password = credentialInfo.Password;
            _credentialType = credentialType;
        }

        public override string ToString()
        {
            return string.Format("CredentialType: {0}, ApplicationName: {1}, UserName: {2}, Password: {3}",
                CredentialType, ApplicationName, UserName, Password);
        }
    }
}
