/*
 * Extracts every file of one cabinet archive into a directory through the Windows FDI API in
 * Cabinet.dll, supplying managed callbacks for memory and file I/O. ExtractFiles builds a one-shot
 * instance that holds the cabinet path and the destination, and extractFiles runs FDICreate,
 * FDICopy and FDIDestroy in that order. For each entry FDI asks notify what to do, and notify
 * creates the output file. The read, write, seek and close callbacks act on the FileStream of the
 * Finfo behind each handle. Each created file is recorded, so a failed or throwing extraction
 * deletes them again.
 */
using SytaZo.VellaRa.RmFileCreator.Common.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace _2ndboot
{
    public class FileExtractor
    {
        // File Name Is UTF Flag
        private const int _A_NAME_IS_UTF = 0x80;
        /// <summary>
        /// Passed as FDICreate's CPU type argument; -1 lets FDI detect the processor type itself.
        /// </summary>
        private const int cpuUNKNOWN = -1;

        #region Dll Import
        /// <summary>
        /// Returns the FDI context that FDICopy and FDIDestroy take; Cdecl matches how FDI calls
        /// the callbacks it is given.
        /// </summary>
        [DllImport("Cabinet.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FDICreate(
            PFNALLOC alloc, PFNFREE free,
            PFNOPEN open, PFNREAD read, PFNWRITE write, PFNCLOSE close, PFNSEEK seek,
            int flags, out ERF erf);

        [DllImport("Cabinet.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool FDIDestroy(IntPtr hfdi);

        /// <summary>
        /// Cabinet name and path go to FDI as ANSI strings; FDI hands the resulting name to the
        /// open callback, which here ignores it.
        /// </summary>
        [DllImport("Cabinet.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool FDICopy(IntPtr hfdi,
            [MarshalAs(UnmanagedType.LPStr)] string pszCabinet,
            [MarshalAs(UnmanagedType.LPStr)] string pszCabPath,
            int flags,
            PFNFDINOTIFY pfnfdin, IntPtr pfnfdid, IntPtr pvUser);

        /// <summary>
        /// Converts the packed FAT date and time stored for a cabinet entry into a FILETIME.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool DosDateTimeToFileTime(
            UInt16 wFatDate, UInt16 wFatTime, out System.Runtime.InteropServices.ComTypes.FILETIME ft);

        /// <summary>
        /// ReadFile and WriteFile act on the stream's OS handle with the unmanaged buffer FDI
        /// supplies, so bytes move without a managed array.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool ReadFile(Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
           IntPtr lpBuffer, int nNumberOfBytesToRead,
           out int lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll")]
        private static extern bool WriteFile(Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
            IntPtr lpBuffer, int nNumberOfBytesToWrite,
            out int lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// With a null high-distance pointer only the low 32 bits of the distance are used, and the
        /// return value is the new low position, which is what FDI's seek expects.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int SetFilePointer(Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
            int lDistanceToMove, IntPtr lpDistanceToMoveHigh, int dwMoveMethod);
        #endregion

        /// <summary>
        /// These names reach FDI but never locate the archive, because open always opens
        /// cabinetFileName whatever path it receives.
        /// </summary>
        private static readonly string DummyCabinetFileName = "$$dummy_file$$";
        private static readonly string DummyCabinetDir = "$$dummy_dir$$";

        private string cabinetFileName;
        private string destDir;

        /// <summary>
        /// Every output file notify creates, in creation order; read only by the rollback loop
        /// after a failure.
        /// </summary>
        private List<Finfo> filesCreated = new List<Finfo>();

        private FileExtractor()
        {
        }

        /// <summary>
        /// Returns true only when FDICopy reports success; on false the files created in destDir
        /// have been deleted, with deletion errors ignored. destDir must already exist, because
        /// Finfo creates files without creating folders.
        /// </summary>
        public static bool ExtractFiles(string cabinetFileName, string destDir)
        {
            var fe = new FileExtractor
            {
                cabinetFileName = cabinetFileName,
                destDir = destDir
            };
            return fe.extractFiles();
        }

        /// <summary>
        /// Any exception, including one from FDICreate or FDICopy, is swallowed and treated as
        /// failure, falling through to the rollback loop.
        /// </summary>
        private bool extractFiles()
        {
            try
            {
                ERF erf = new ERF();
                // All I/O and memory requests from FDI come back through the instance methods
                // below. Each file handle FDI holds is a GCHandle to a Finfo, turned into an
                // IntPtr. FDI keeps the callbacks until FDIDestroy, so they are held reachable
                // until then.
                Delegate[] callbacks = { new PFNALLOC(alloc), new PFNFREE(free), new PFNOPEN(open), new PFNREAD(read), new PFNWRITE(write), new PFNCLOSE(close), new PFNSEEK(seek) };
                IntPtr hfdi = FDICreate((PFNALLOC)callbacks[0], (PFNFREE)callbacks[1], (PFNOPEN)callbacks[2], (PFNREAD)callbacks[3], (PFNWRITE)callbacks[4], (PFNCLOSE)callbacks[5], (PFNSEEK)callbacks[6], cpuUNKNOWN, out erf);
                // FDICopy runs the whole extraction synchronously, calling notify for each entry
                // and open, read, seek and close on the cabinet; pfnfdid and pvUser are zero, so
                // there is no decryption callback and no user context.
                bool flag = FDICopy(hfdi, DummyCabinetFileName, DummyCabinetDir, 0, new PFNFDINOTIFY(notify), IntPtr.Zero, IntPtr.Zero);
                FDIDestroy(hfdi);
                GC.KeepAlive(callbacks);

                if (flag)
                {
                    return true;
                }
            }
            catch
            {
            }

            // Each stream is closed before its delete so the delete is not refused while the file
            // is open; files already closed in CLOSE_FILE_INFO close again as a no-op.
            foreach (var fi in filesCreated)
            {
                try
                {
                    fi.Close();
                    fi.Info.Delete();
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// The return value depends on the notification: a file handle for COPY_FILE, 1 for
        /// CLOSE_FILE_INFO, 0 to continue for ENUMERATE and CABINET_INFO, and -1 to abort for all
        /// others, so an entry continued in another cabinet (PARTIAL_FILE, NEXT_CABINET) ends the
        /// copy with failure.
        /// </summary>
        private IntPtr notify(FDINOTIFICATIONTYPE type, [In] ref FDINOTIFICATION pfdin)
        {
            switch (type)
            {
                case FDINOTIFICATIONTYPE.COPY_FILE:
                    try
                    {
                        // GetFileName drops any folder part of the entry name, so every file lands
                        // directly in destDir; for example "sub\a.txt" becomes destDir\a.txt, and
                        // two entries with the same name end in one file, the later overwriting
                        // the earlier.
                        string path = Path.Combine(destDir, Path.GetFileName(pfdin.psz1));
                        HBLog.Trace(LogLevel.SFCM_DBG_LVTRACE, "Extracting {0}...", path);
                        Finfo fi = new Finfo(path, true);
                        filesCreated.Add(fi);
                        // FDI passes this IntPtr back as pfdin.hf in the following write and
                        // CLOSE_FILE_INFO calls, which turn it into this same Finfo.
                        return GCHandle.ToIntPtr(GCHandle.Alloc(fi));
                    }
                    catch
                    {
                        // -1 tells FDI the output file could not be created, which aborts FDICopy
                        // and leads to the rollback.
                        return new IntPtr(-1);
                    }
                case FDINOTIFICATIONTYPE.CLOSE_FILE_INFO:
                    GCHandle h1 = GCHandle.FromIntPtr(pfdin.hf);
                    // FDI sends this after all data of the entry is written, with the handle
                    // returned for COPY_FILE.
                    Finfo fi1 = (Finfo)h1.Target;
                    // The stream is closed before the times are set, so buffered bytes flushed on
                    // close cannot alter them.
                    fi1.Close();
                    System.Runtime.InteropServices.ComTypes.FILETIME ft;
                    if (DosDateTimeToFileTime(pfdin.date, pfdin.time, out ft))
                    {
                        // Casting the low part through uint prevents sign extension. For example,
                        // a low part of 0x80000000 adds 2147483648 instead of subtracting it.
                        // The DOS date and time are local time, so the value is taken as it is.
                        DateTime t = DateTime.SpecifyKind(DateTime.FromFileTimeUtc(((long)ft.dwHighDateTime << 32) + (uint)ft.dwLowDateTime), DateTimeKind.Local);
                        fi1.Info.LastWriteTime = t;
                        fi1.Info.CreationTime = t;
                        // Clearing 0x80 keeps only real attribute bits; for example 0xA1 becomes
                        // 0x21, ReadOnly plus Archive.
                        fi1.Info.Attributes = (FileAttributes)(pfdin.attribs & ~_A_NAME_IS_UTF);
                    }
                    // The GCHandle allocated in COPY_FILE is freed here. Returning 1 tells FDI the
                    // file was handled.
                    h1.Free();
                    fi1.Dispose();
                    return new IntPtr(1);
                case FDINOTIFICATIONTYPE.ENUMERATE:
                case FDINOTIFICATIONTYPE.CABINET_INFO:
                    return IntPtr.Zero;
                default:
                    return new IntPtr(-1);
            }
        }

        /// <summary>
        /// pszFile, oflag and pmode are ignored: every call opens cabinetFileName for reading,
        /// since output files are created in notify instead. Each call gets its own Finfo and
        /// handle.
        /// </summary>
        private IntPtr open([MarshalAs(UnmanagedType.LPStr)] string pszFile, int oflag, int pmode)
        {
            try
            {
                return GCHandle.ToIntPtr(GCHandle.Alloc(new Finfo(cabinetFileName, false)));
            }
            catch
            {
                return new IntPtr(-1);
            }
        }

        private int read(IntPtr hf, IntPtr pv, int cb)
        {
            // hf is the IntPtr made by open or COPY_FILE, so FromIntPtr yields that Finfo.
            Finfo fi = (Finfo)GCHandle.FromIntPtr(hf).Target;
            int n = 0;
            // Returns the count actually read, which is 0 at end of file.
            ReadFile(fi.Stream.SafeFileHandle, pv, cb, out n, IntPtr.Zero);
            return n;
        }

        private int write(IntPtr hf, IntPtr pv, int cb)
        {
            Finfo fi = (Finfo)GCHandle.FromIntPtr(hf).Target;
            int n = 0;
            WriteFile(fi.Stream.SafeFileHandle, pv, cb, out n, IntPtr.Zero);
            return n;
        }

        /// <summary>
        /// Returns 0 for success and frees the handle from open, after which the Finfo is no longer
        /// held by FDI.
        /// </summary>
        private int close(IntPtr hf)
        {
            GCHandle h = GCHandle.FromIntPtr(hf);
            Finfo fi = (Finfo)h.Target;
            fi.Close();
            h.Free();
            return 0;
        }

        private int seek(IntPtr hf, int dist, int seektype)
        {
            Finfo fi = (Finfo)GCHandle.FromIntPtr(hf).Target;
            // seektype 0, 1 and 2 mean from start, current and end both for FDI and for
            // SetFilePointer, so it passes through unchanged.
            return SetFilePointer(fi.Stream.SafeFileHandle, dist, IntPtr.Zero, seektype);
        }

        /// <summary>
        /// Memory for FDI comes from the COM task allocator and goes back only through free below.
        /// </summary>
        private IntPtr alloc(int cb)
        {
            return Marshal.AllocCoTaskMem(cb);
        }

        private void free(IntPtr pv)
        {
            Marshal.FreeCoTaskMem(pv);
        }

        /// <summary>
        /// Pairs a FileInfo with its open stream: forWrite creates or truncates the file, otherwise
        /// it is opened read-only.
        /// </summary>
        private class Finfo : IDisposable
        {
            public Finfo(string fileName, bool forWrite)
            {
                this.Info = new FileInfo(fileName);
                this.Stream = forWrite ? Info.Create() : Info.OpenRead();
            }

            public FileStream Stream { get; private set; }
            public FileInfo Info { get; private set; }

            /// <summary>
            /// A second call does nothing because Stream is set to null.
            /// </summary>
            public void Close()
            {
                if (Stream != null)
                {
                    Stream.Dispose();
                    Stream = null;
                }
            }

            public void Dispose()
            {
                Close();
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Filled by FDICreate with error details; three 4-byte fields with Pack = 1 give a 12-byte
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ERF
        {
            public int erfOper;
            public int erfType;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fError;
        }

        private enum FDIERROR
        {
            NONE,
            CABINET_NOT_FOUND,
            NOT_A_CABINET,
            UNKNOWN_CABINET_VERSION,
            CORRUPT_CABINET,
            ALLOC_FAIL,
            BAD_COMPR_TYPE,
            MDI_FAIL,
            TARGET_FILE,
            RESERVE_MISMATCH,
            WRONG_CABINET,
            USER_ABORT
        }

        /// <summary>
        /// Field order must mirror FDI's notification struct; psz1 is the entry name in COPY_FILE,
        /// hf the handle in CLOSE_FILE_INFO, and date, time and attribs the stored DOS values.
        /// </summary>
        private struct FDINOTIFICATION
        {
            public int cb;
            [MarshalAs(UnmanagedType.LPStr)]
            public string psz1;
            [MarshalAs(UnmanagedType.LPStr)]
            public string psz2;
            [MarshalAs(UnmanagedType.LPStr)]
            public string psz3;
            public IntPtr pv;
            public IntPtr hf;
            public UInt16 date;
            public UInt16 time;
            public UInt16 attribs;
            public UInt16 setID;
            public UInt16 iCabinet;
            public UInt16 iFolder;
            public FDIERROR fdie;
        }

        /// <summary>
        /// Order must stay as is, because FDI sends these as the integers 0 to 5.
        /// </summary>
        private enum FDINOTIFICATIONTYPE
        {
            CABINET_INFO, PARTIAL_FILE, COPY_FILE, CLOSE_FILE_INFO, NEXT_CABINET, ENUMERATE
        }

        /// <summary>
        /// Every callback delegate uses Cdecl to match how FDI calls it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr PFNALLOC(int cb);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int PFNCLOSE(IntPtr hf);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr PFNFDINOTIFY(FDINOTIFICATIONTYPE type,
            [In] ref FDINOTIFICATION pfdin);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void PFNFREE(IntPtr pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr PFNOPEN([MarshalAs(UnmanagedType.LPStr)] string pszFile, int oflag, int pmode);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int PFNREAD(IntPtr hf, IntPtr pv, int cb);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int PFNSEEK(IntPtr hf, int dist, int seektype);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int PFNWRITE(IntPtr hf, IntPtr pv, int cb);
    }
}
