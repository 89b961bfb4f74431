/*
 * Checks the Authenticode signature embedded in a file by calling WinVerifyTrust from wintrust.dll
 * with the generic verify action and no window handle. VerifyEmbeddedSignature copies the path
 * into unmanaged memory and marshals a WinTrustFileInfo into a separate unmanaged block. It hands
 * that block's address to a fresh WinTrustData and frees both blocks in its finally, whether the
 * call returns or throws. Nothing is kept between calls.
 */
using System;
using System.Runtime.InteropServices;
using SytaZo.VellaRa.RmFileCreator.Common.Utils;

namespace SytaZo.VellaRa.Rm.Common.Security.WinTrust
{
    /// <summary>
    /// ファイルに埋め込まれた Authenticode 署名を WinVerifyTrust で検証します。
    /// </summary>
    public static class WinTrust
    {
        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Sequential Unicode layout, so the marshalled block has the field order WinVerifyTrust
        /// reads through WinTrustData.FileInfoPtr; StructSize is measured from this same layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            public uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            public IntPtr FilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            public uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr PolicyCallbackData = IntPtr.Zero;
            public IntPtr SIPClientData = IntPtr.Zero;
            public WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;
            public WinTrustDataRevocationChecks RevocationChecks = WinTrustDataRevocationChecks.None;
            public WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;
            /// <summary>
            /// Address of the marshalled WinTrustFileInfo; the caller owns that memory and must
            /// keep it allocated until WinVerifyTrust returns.
            /// </summary>
            public IntPtr FileInfoPtr;
            public WinTrustDataStateAction StateAction = WinTrustDataStateAction.Ignore;
            public IntPtr StateData = IntPtr.Zero;
            public IntPtr URLReference = IntPtr.Zero;
            public uint ProvFlags = 0;
            public WinTrustDataUIContext UIContext = WinTrustDataUIContext.Execute;
            public IntPtr SignatureSettings = IntPtr.Zero;
        }

        /// <summary>
        /// WinTrustData is a class, so the marshaller passes it by address, and LPStruct passes the
        /// Guid by address as well.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WinTrustData data);

        /// <summary>
        /// True when WinVerifyTrust answers 0 for the file; any other answer is logged.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string fileName)
        {
            var fileInfo = new WinTrustFileInfo { FilePath = Marshal.StringToCoTaskMemUni(fileName) };
            IntPtr fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // fDeleteOld is false because the block was just allocated and holds nothing to
                // release.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                uint result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, new WinTrustData { FileInfoPtr = fileInfoPtr });
                if (result != 0)
                {
                    HBLog.Trace(LogLevel.SFCM_DBG_LVERROR, "WinVerifyTrust failed: 0x{0:X8} ({1})", result, fileName);
                }
                return result == 0;
            }
            finally
            {
                Marshal.FreeCoTaskMem(fileInfoPtr);
                Marshal.FreeCoTaskMem(fileInfo.FilePath);
            }
        }
    }
}
