/*
 * Carries a mutable user name and password pair between the credential store and callers; ToString
 * returns only the user name.
 */
using System;

namespace SytaZo.VellaRa.RmFileCreator.Common.Credential
{
    [Serializable]
    public class CredentialInfo
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public CredentialInfo(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public override string ToString()
        {
            return UserName;
        }

        /// <summary>
        /// One shared instance with empty strings; its setters are public, so a change made through
        /// it is seen by every user of Empty.
        /// </summary>
        public static readonly CredentialInfo Empty = new CredentialInfo("", "");
    }
}
