/*
 * Stores and reads generic credentials in the Windows Credential Manager through advapi32 and
 * credui calls. GetCredentialInfo and SetCredentialToWindows move the raw user name and secret
 * under a CredentialKey target name. ReadCredential and WriteCredential sit on top of them and
 * pass the password through DPAPI with a fixed entropy array, so the stored secret is ciphertext.
 * PromptForCredential shows the Windows credential dialog only when alwaysShowUI is true;
 * otherwise it returns a given or stored credential, or null. Native buffers that held secrets are
 * zeroed before they are freed.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices.ComTypes;

namespace SytaZo.VellaRa.RmFileCreator.Common.Credential
{
    /// <summary>
    /// CredentialManager
    /// </summary>
    public static class CredentialManager
    {
        // For sample source code to call these methods, see the following article:
        // "Use CredEnumerate, CredRead, CredWrite, and CredFree to enumerate, read, write, and free saved credentials"
        // http://msdn.microsoft.com/en-us/library/windows/desktop/aa446626.aspx

        private enum CredentialPersistence : uint
        {
            Session = 1,
            LocalMachine = 2, //it was previously called CRED_PERSIST_LOCAL_MACHINE,
            Enterprise = 3, //it was previously called CRED_PERSIST_ENTERPRISE
        }

        private enum CredType : int
        {
            Generic = 1,
            DomainPassword = 2,
            DomainCertificate = 3,
            DomainVisiblePassword = 4,
            GenericCertificate = 5,
            DomainExtended = 6,
        }

        /// <summary>
        /// Marshalled as the native credential-UI info block; cbSize must be set to Marshal.SizeOf
        /// of this struct before the dialog call, as PromptForCredential does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDUI_INFO
        {
            public int cbSize;
            public IntPtr hwndParent;
            public string pszMessageText;
            public string pszCaptionText;
            public IntPtr hbmBanner;
        }

        private const int ERROR_CANCELLED = 1223; // The operation was canceled by the user.

        #region For P/Invoke decralation
        /// <summary>
        /// Field order and types mirror the native credential record that CredRead returns and
        /// CredWrite takes; reordering or retyping a field shifts every later offset and breaks the
        /// marshalling. The string and blob members are raw pointers into memory this struct does
        /// not own.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CredentialValue
        {
            public uint Flags;
            public CredentialType Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            /// <summary>
            /// Points at CredentialBlobSize bytes; this code stores UTF-16 text there without a
            /// terminator, so the byte count is twice the character count.
            /// </summary>
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        /// <summary>
        /// Bit flags combined with |; PromptForCredential passes Generic | Checkbox, and the
        /// checkbox state travels through the saveCred argument.
        /// </summary>
        [Flags]
        private enum CredUiWin : uint
        {
            Generic = 0x1,
            Checkbox = 0x2,
            AuthPackageOnly = 0x10,
            InCredOnly = 0x20,
            EnumerateAdmins = 0x100,
            EnumerateCurrentUser = 0x200,
            SecurePrompt = 0x1000,
            Preprompting = 0x2000,
            Pack32Wow = 0x10000000
        }

        /// <summary>
        /// On success it returns a pointer to a block allocated by the credential store, which must
        /// be released with CredFree; GetCredentialInfo does this through CriticalCredentialHandle.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "CredReadW",
           CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credentialPtr);

        [DllImport("Advapi32.dll", EntryPoint = "CredWriteW",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite([In] ref CredentialValue userCredentialValue, [In] uint flags);

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredEnumerate(string filter, int flag, out int count, out IntPtr pCredentials);

        [DllImport("Advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
        private static extern bool CredFree([In] IntPtr cred);

        /// <summary>
        /// Called with a zero buffer pointer it only reports the needed size through
        /// pcbPackedCredentials; PromptForCredential uses this two-call pattern.
        /// </summary>
        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredPackAuthenticationBuffer(int dwFlags,
            string pszUserName, IntPtr pszPassword, IntPtr pPackedCredentials, ref int pcbPackedCredentials);

        /// <summary>
        /// The length arguments are character counts going in and are updated by the call.
        /// </summary>
        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredUnPackAuthenticationBuffer(int dwFlags, IntPtr pAuthBuffer, int cbAuthBuffer
          , StringBuilder pszUserName, ref int pcchMaxUserName
          , StringBuilder pszDomainName, ref int pcchMaxDomainame
          , IntPtr pszPassword, ref int pcchMaxPassword);

        /// <summary>
        /// Returns 0 on success or a Win32 error code such as ERROR_CANCELLED; the output buffer is
        /// allocated by the system and has to be freed by the caller.
        /// </summary>
        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint CredUIPromptForWindowsCredentials(ref CREDUI_INFO notUsedHere,
          int authError, ref int authPackage, IntPtr InAuthBuffer, int InAuthBufferSize, 
          out IntPtr refOutAuthBuffer, out int refOutAuthBufferSize,
          ref bool fSave, CredUiWin flags);
        #endregion

        #region method
        /// <summary>
        /// Looks up a generic credential by the key's target name and returns its user name and
        /// stored secret as they are, without DPAPI decoding. Returns null when CredRead fails,
        /// including when no credential has that name.
        /// </summary>
        public static CredentialInfo GetCredentialInfo(CredentialKey key)
        {
            IntPtr credPtr;

            //http://msdn.microsoft.com/en-us/library/windows/desktop/aa375787.aspx
            bool isSuccess = CredRead(key.Value, CredentialType.Generic, 0, out credPtr);
            if (!isSuccess)
            {
                return null;
            }

            // Conversion must stay inside the using: GetCredentialFromWindows follows the struct's
            // pointers into the native block, and disposing the handle releases that block with
            // CredFree.
            using (var critCred = new CriticalCredentialHandle(credPtr))
            {
                var credential = critCred.GetCredential();
                return ConvertCredentialToInfo(GetCredentialFromWindows(credential));
            }
        }

        private static CredentialInfo ConvertCredentialToInfo(Credential credential)
        {
            CredentialInfo result = new CredentialInfo(
                userName: credential.UserName, password: credential.Password);
            return result;
        }

        /// <summary>
        /// Copies the native strings into managed ones. The blob size is in bytes and the secret is
        /// UTF-16, so a 10-byte blob yields 5 characters; a zero blob pointer gives a null
        /// password.
        /// </summary>
        private static Credential GetCredentialFromWindows(CredentialValue credentialValue)
        {

            //Marshal and construct a user credential.
            string targetName = Marshal.PtrToStringUni(credentialValue.TargetName);
            string userName = Marshal.PtrToStringUni(credentialValue.UserName);
            string secret = null;

            if (credentialValue.CredentialBlob != IntPtr.Zero)
            {
                secret = Marshal.PtrToStringUni(
                    credentialValue.CredentialBlob,
                    (int)credentialValue.CredentialBlobSize / 2);
            }

            CredentialInfo credentialInfo = new CredentialInfo(
                 userName: userName, password: secret);
            var credential = new Credential(credentialValue.Type, targetName, credentialInfo);

            return credential;
        }

        /// <summary>
        /// Writes or replaces the generic credential named by the key, persisted for the local
        /// machine. A null user name falls back to the current Windows user name, and a null
        /// password to an empty string. An oversize password or a failed CredWrite throws
        /// Exception.
        /// </summary>
        public static void SetCredentialToWindows(CredentialKey key, CredentialInfo credentials)
        {
            string userName = credentials.UserName ?? Environment.UserName;
            string secret = credentials.Password ?? "";

            // Runs before any native memory is allocated, so a secret that is too long throws
            // without reaching CredWrite.
            CheckPasswordLength(secret);

            //http://msdn.microsoft.com/en-us/library/windows/desktop/aa375788.aspx
            CredentialValue cred = new CredentialValue()
            {
                AttributeCount = 0,
                Attributes = IntPtr.Zero,
                Comment = IntPtr.Zero,
                TargetAlias = IntPtr.Zero,
                Type = CredentialType.Generic,//CRED_TYPE_GENERIC
                Persist = (uint)CredentialPersistence.LocalMachine,
                CredentialBlobSize = (uint)Encoding.Unicode.GetBytes(secret).Length,
                TargetName = Marshal.StringToCoTaskMemUni(key.Value),
                CredentialBlob = Marshal.StringToCoTaskMemUni(secret),
                UserName = Marshal.StringToCoTaskMemUni(userName),
            };

            // The blob size set above is the UTF-16 byte count without the terminating null, so
            // "abc" is stored as 6 bytes, which GetCredentialFromWindows halves back to 3
            // characters.
            bool written = CredWrite(ref cred, 0);
            if (!written)
            {
                // Read right after the failing call so that no later native call can overwrite the
                // last error.
                int lastError = Marshal.GetLastWin32Error();
                throw new Exception(string.Format("CredWrite failed with the error code {0}.", lastError));
            }
        }

        /// <summary>
        /// The limit applies to UTF-16 bytes: below Windows 7 (version 6.1) it is 512 bytes, or 256
        /// characters; from Windows 7 on it is 2560 bytes, or 1280 characters. A 300-character
        /// password (600 bytes) passes only on Windows 7 or later.
        /// </summary>
        private static void CheckPasswordLength(string password)
        {
            byte[] byteArray = Encoding.Unicode.GetBytes(password);

            if (Environment.OSVersion.Version < new Version(6, 1))//earlier than windows-7
            {
                if (byteArray.Length > 512)
                {
                    throw new Exception("CheckPasswordLength:byteArray.Length > 512");
                }
            }
            else
            {
                if (byteArray.Length > 512 * 5)
                {
                    throw new Exception("CheckPasswordLength:byteArray.Length > 512 * 5");
                }
            }
        }

        /// <summary>
        /// Owns the pointer returned by CredRead, so the block is released with CredFree when the
        /// handle is disposed or finalized; zero and -1 count as invalid and are never freed.
        /// </summary>
        private sealed class CriticalCredentialHandle : CriticalHandleZeroOrMinusOneIsInvalid
        {
            // Set the handle.
            public CriticalCredentialHandle(IntPtr preexistingHandle)
            {
                SetHandle(preexistingHandle);
            }

            /// <summary>
            /// Copies the native record into a managed CredentialValue. Its pointer fields still
            /// refer into the native block, so they are only usable until this handle is released.
            /// </summary>
            public CredentialValue GetCredential()
            {
                if (!IsInvalid)
                {
                    // Get the Credential from the mem location
                    return (CredentialValue)Marshal.PtrToStructure(handle, typeof(CredentialValue));
                }
                else
                {
                    throw new InvalidOperationException("Invalid CriticalHandle!");
                }
            }

            // Perform any specific actions to release the handle in the ReleaseHandle method.
            protected override bool ReleaseHandle()
            {
                // Marking the handle invalid after CredFree keeps a second release from freeing
                // the same block.
                if (!IsInvalid)
                {
                    // If the handle was set, free it. Return success.
                    CredFree(handle);
                    // Set the handle as invalid
                    SetHandleAsInvalid();
                    return true;
                }
                // Return false. 
                return false;
            }
        }

        #region Read/Write for CredentialManager.cs

        /// <summary>
        /// DPAPI entropy shared by ToProtectString and ToUnProtectString. Data protected with one
        /// value unprotects only with the same bytes, so changing it makes existing stored
        /// passwords undecodable, and ReadCredential then returns a null password.
        /// </summary>
        private static byte[] entropy =
            System.Text.Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");
        /// <summary>
        /// Native byte-range descriptor: cbData is a byte count and pbData points at the bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pPlainText, string szDescription, ref DATA_BLOB pEntropy,
            IntPtr pReserved, IntPtr pPrompt, int dwFlags, ref DATA_BLOB pCipherText);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pCipherText, IntPtr pszDescription, ref DATA_BLOB pEntropy,
            IntPtr pReserved, IntPtr pPrompt, int dwFlags, ref DATA_BLOB pPlainText);

        /// <summary>
        /// Frees the output buffers that CryptProtectData and CryptUnprotectData allocate.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern void LocalFree(IntPtr hMem);

        /// <summary>
        /// Returns null when no credential exists for the name. Otherwise it decodes the stored
        /// password with DPAPI; if decoding fails, the returned credential carries a null password
        /// instead of the call failing.
        /// </summary>
        public static NetworkCredential ReadCredential(string targetName)
        {
            CredentialKey key = new CredentialKey(targetName);
            CredentialInfo dataInfo = CredentialManager.GetCredentialInfo(key);
            NetworkCredential tmpCredential = null;
            if (dataInfo != null)
            {
                dataInfo.Password = ToUnProtectString(dataInfo.Password);
                tmpCredential = new NetworkCredential(dataInfo.UserName, dataInfo.Password);
            }

            return tmpCredential;
        }

        public static bool WriteCredential(string targetName, NetworkCredential cred, string comment)
        {
            CredentialKey key = new CredentialKey(targetName);
            // If protection fails, ToProtectString returns null, and SetCredentialToWindows then
            // stores an empty secret.
            CredentialInfo dataInfo = new CredentialInfo(userName: cred.UserName, password: ToProtectString(cred.Password, targetName));
            CredentialManager.SetCredentialToWindows(key, dataInfo);
            return true;
        }
        #region crypto

        /// <summary>
        /// Reverses ToProtectString. The stored string packs the ciphertext two bytes per UTF-16
        /// character, so its UTF-16 bytes are fed back to CryptUnprotectData unchanged. The
        /// plaintext bytes are read as UTF-16, cbData / 2 characters. Returns null when decryption
        /// fails.
        /// </summary>
        private static unsafe string ToUnProtectString(string str)
        {
            string result = null;

            DATA_BLOB dataOut;
            dataOut = new DATA_BLOB();
            try
            {
                // fixed pins the entropy array so the address handed to the native call cannot
                // move while it runs.
                fixed (byte* p = entropy)
                {
                    IntPtr str_ptr = Marshal.StringToCoTaskMemUni(str);
                    uint str_byte_count = (uint)Encoding.Unicode.GetBytes(str).Length;

                    DATA_BLOB dataIn = new DATA_BLOB
                    {
                        pbData = str_ptr,
                        cbData = (int)str_byte_count
                    };
                    DATA_BLOB dataEn = new DATA_BLOB
                    {
                        pbData = new IntPtr(p),
                        cbData = entropy.Length
                    };
                    if (!CryptUnprotectData(ref dataIn, IntPtr.Zero, ref dataEn, IntPtr.Zero, IntPtr.Zero, 0, ref dataOut))
                    {
                        return null;
                    }
                    // Copied into a managed string before the finally block wipes and frees the
                    // native output.
                    result = Marshal.PtrToStringUni(dataOut.pbData, dataOut.cbData / 2);
                }
            }
            finally
            {
                // Runs on success and on failure; pbData stays zero when the native call allocated
                // nothing, so there is nothing to free.
                if (dataOut.pbData != IntPtr.Zero)
                {
                    // ゼロクリア
                    zeroClear(dataOut.pbData, dataOut.cbData);

                    LocalFree(dataOut.pbData);
                }
            }

            return result;
        }

        /// <summary>
        /// Encrypts the UTF-16 bytes of str with DPAPI under the current user's key and packs the
        /// ciphertext two bytes per character into a string. A 4-character password gives 8 input
        /// bytes, and a 230-byte ciphertext becomes 115 characters.
        /// </summary>
        private static unsafe string ToProtectString(string str, string targetName)
        {
            string output = null;
            IntPtr ptrWork = IntPtr.Zero;

            DATA_BLOB dataOut;
            dataOut = new DATA_BLOB();
            try
            {
                fixed (byte* p = entropy)
                {
                    // The plaintext copy is zeroed and freed inside the try on success, and in the
                    // finally block on any other path.
                    ptrWork = Marshal.StringToCoTaskMemUni(str);

                    DATA_BLOB dataIn = new DATA_BLOB
                    {
                        pbData = ptrWork,
                        cbData = str.Length * 2
                    };
                    DATA_BLOB dataEn = new DATA_BLOB
                    {
                        pbData = new IntPtr(p),
                        cbData = entropy.Length
                    };

                    // targetName is stored as the description inside the protected blob.
                    if (!CryptProtectData(ref dataIn, targetName, ref dataEn, IntPtr.Zero, IntPtr.Zero, 0, ref dataOut))
                    {
                        return null;
                    }

                    string buf = Marshal.PtrToStringUni(dataOut.pbData, dataOut.cbData / 2);

                    // ゼロクリア
                    Marshal.ZeroFreeCoTaskMemUnicode(ptrWork);
                    // Cleared so the finally block does not free the same memory a second time.
                    ptrWork = IntPtr.Zero;
                    output = buf;
                }
            }
            finally
            {
                if (dataOut.pbData != IntPtr.Zero)
                {
                    // ゼロクリア
                    zeroClear(dataOut.pbData, dataOut.cbData);

                    LocalFree(dataOut.pbData);
                }
                if (ptrWork != IntPtr.Zero)
                {
                    Marshal.ZeroFreeCoTaskMemUnicode(ptrWork);
                }
            }

            return output;
        }
        #endregion crypto
        /// <summary>
        /// Overwrites size bytes at buf with zeros one byte at a time. Nothing checks size, so it
        /// must not exceed the buffer.
        /// </summary>
        private static unsafe void zeroClear(IntPtr buf, int size)
        {
            byte* ptr = (byte*)buf.ToPointer();
            for (int i = 0; i < size; i++)
            {
                ptr[i] = 0;
            }
        }

        /// <summary>
        /// With alwaysShowUI false it never shows UI: it returns defValue if one is given, else the
        /// stored credential for targetName, else null. With alwaysShowUI true it opens the
        /// credential dialog, prefilled from that credential when one exists, and returns what the
        /// user entered. saveCred carries the save checkbox state in and out.
        /// </summary>
        public static NetworkCredential PromptForCredential(
            string targetName, NetworkCredential defValue, bool alwaysShowUI, IntPtr hwndParent, string caption, string message, ref bool saveCred)
        {
            // if the defValue isn't null, use defValue, otherwise load cred from storage
            NetworkCredential tmpCredential = defValue != null ? defValue : CredentialManager.ReadCredential(targetName);

            // if we have a cached credential to return and are not forcing the gui to appear,
            // then go ahead and return the cached credential
            if ((tmpCredential == null) && (!alwaysShowUI))
            {
                return null;
            }

            if ((!alwaysShowUI) && (tmpCredential != null))
            {
                return tmpCredential;
            }

            // either one of the following is true:
            // 1) there were no cached credentials
            // 2) the calling method requested that the GUI be shown no matter what

            // declare local variable
            IntPtr inBuffer = IntPtr.Zero;
            IntPtr outBuffer = IntPtr.Zero;
            int outBufferSize = 0;
            IntPtr ptrSecret = IntPtr.Zero;

            try
            {
                int authPackage = 0;
                int inBufferSize = 0;
                // Without a known credential, inBuffer stays zero and inBufferSize stays 0, so the
                // dialog opens empty.
                if (tmpCredential != null)
                {
                    ptrSecret = Marshal.StringToCoTaskMemUni(tmpCredential.Password);

                    // the following first call to CredPackAuthenticationBuffer is just to get
                    // the inBufferSize that we need to send to CredUIPromptFroCredentials
                    // We're ignoring the return value - it will always be false without an
                    // allocated buffer
                    CredPackAuthenticationBuffer(0,
                        tmpCredential.UserName,
                        ptrSecret,
                        IntPtr.Zero,
                        ref inBufferSize);

                    // allocate our memory for the in buffer
                    inBuffer = Marshal.AllocCoTaskMem(inBufferSize);

                    // This second call to CredPackAuthenticationBuffer will pack our inBuffer with
                    // the user name and password of the credential
                    CredPackAuthenticationBuffer(0,
                        tmpCredential.UserName,
                        ptrSecret,
                        inBuffer,
                        ref inBufferSize);
                }

                // initialize the params structures
                CREDUI_INFO credUIInfo = new CREDUI_INFO
                {
                    cbSize = Marshal.SizeOf(typeof(CREDUI_INFO)),
                    hwndParent = hwndParent,
                    pszCaptionText = caption,
                    pszMessageText = message
                };

                uint result;

                // call the prompt for credentials UI
                result = CredUIPromptForWindowsCredentials(ref credUIInfo,
                    0,   // not necessary on first pass
                    ref authPackage,
                    inBuffer,
                    inBufferSize,
                    out outBuffer,
                    out outBufferSize,
                    ref saveCred,
                    CredUiWin.Generic | CredUiWin.Checkbox);


                // ERROR_CANCELLED shares the success path, so a cancelled dialog also goes to
                // unpacking and yields null if the output cannot be unpacked. Any other code is
                // thrown as a Win32Exception.
                switch (result)
                {
                    case 0:
                    case ERROR_CANCELLED:

                        // declare local variables
                        int usernameLen = 1024;
                        // Both lengths count characters, 1024 each, so the password buffer
                        // allocated below is 2048 bytes.
                        int passwordLen = 1024;

                        // A zero length with a null domain builder asks for no domain part.
                        int domainLen = 0;

                        StringBuilder username = new StringBuilder(usernameLen);

                        // The packing copy of the password is wiped before the pointer is reused
                        // for the unpacked password; without a known credential there is none.
                        if (ptrSecret != IntPtr.Zero) Marshal.ZeroFreeCoTaskMemUnicode(ptrSecret);

                        // The same pointer is used for the unpacked password, so the finally block
                        // zeroes and frees it on whichever path returns.
                        ptrSecret = Marshal.AllocCoTaskMem(passwordLen * sizeof(Char));

                        // dont think we need this; there is no domain supplied in this case (local only)
                        // and I'm not sure what would happen if you asked for it when there is no domain
                        StringBuilder domain = null;

                        // On failure it returns null; the finally block still wipes and frees
                        // every buffer.
                        if (!CredUnPackAuthenticationBuffer(0, outBuffer, outBufferSize, username, ref usernameLen, domain, ref domainLen, ptrSecret, ref passwordLen))
                        {
                            return null;
                        }

                        // passwordLen as returned includes the terminating null, so the secret
                        // is read up to it.
                        string secret = Marshal.PtrToStringUni(ptrSecret);

                        return new NetworkCredential(username.ToString(), secret);

                    default:
                        throw new Win32Exception((int)result);
                }
            }
            finally
            {
                if (ptrSecret != IntPtr.Zero)
                {
                    Marshal.ZeroFreeCoTaskMemUnicode(ptrSecret);
                }

                // we specified 0 as the flags, we didn't use CRED_PACK_PROTECTED_CREDENTIALS
                // as such the buffer we received here is actually a pointer to an unencrypted
                // string that has been packed and not a protected string.
                if (inBuffer != IntPtr.Zero)
                {
                    Marshal.ZeroFreeCoTaskMemAnsi(inBuffer);
                }

                // The dialog's packed output holds the typed password in plain text as well.
                if (outBuffer != IntPtr.Zero)
                {
                    // outBufferSize is the byte count the dialog reported, so the whole packed
                    // buffer is wiped before it is freed.
                    zeroClear(outBuffer, outBufferSize);
                    Marshal.FreeCoTaskMem(outBuffer);
                }
            }
        }
        #endregion method

        #endregion Read/Write for CredentialManager.cs
    }
}
