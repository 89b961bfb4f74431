/*
 * Wraps the target name under which a credential is stored, and compares keys by case-sensitive
 * ordinal equality of that name. The two-argument constructor joins root and key with a slash, so
 * root "app" and key "db" give "app/db", equal to new CredentialKey("app/db").
 */
using System;

namespace SytaZo.VellaRa.RmFileCreator.Common.Credential
{
    [Serializable]
    public struct CredentialKey
    {
        private readonly string _value;
        public string Value { get { return _value; } }

        public CredentialKey(string value)
        {
            _value = value;
        }

        public CredentialKey(string root, string key)
        {
            _value = string.Format("{0}/{1}", root, key);
        }

        public override string ToString()
        {
            return _value;
        }

        public override bool Equals(object obj)
        {
            return obj is CredentialKey && Equals((CredentialKey)obj);
        }

        public bool Equals(CredentialKey other)
        {
            return _value == other._value;
        }

        public override int GetHashCode()
        {
            // A default(CredentialKey) holds a null value, so hashing it throws
            // NullReferenceException; Empty holds an empty string instead.
            return _value.GetHashCode();
        }

        public static bool operator ==(CredentialKey c1, CredentialKey c2)
        {
            return c1.Equals(c2);
        }

        public static bool operator !=(CredentialKey c1, CredentialKey c2)
        {
            return !c1.Equals(c2);
        }

        public static readonly CredentialKey Empty = new CredentialKey("");
    }
}
