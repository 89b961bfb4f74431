/*
 * Locks a byte range of an open file with LockFileEx and releases it with UnlockFileEx when the
 * returned FileLock is unlocked or disposed. Offsets and lengths are 64-bit and are split into the
 * low and high 32-bit halves Win32 expects. Each lock records whether its stream is disposed on
 * release, and Swap lets two locks exchange ranges and streams.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;


namespace _2ndboot
{
    public sealed class FileLock : IDisposable
    {
        private const uint LOCKFILE_EXCLUSIVE_LOCK = 2;

        public long Offset { get; private set; }
        public long Length { get; private set; }
        public FileStream FileStream { get; private set; }
        public bool KeepOpenFileStream { get; private set; }

        private FileLock() { }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool LockFileEx(SafeFileHandle handle, uint flags, uint mustBeZero, int countLow, int countHigh, NativeOverlapped* overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool UnlockFileEx(SafeFileHandle handle, uint mustBeZero, int countLow, int countHigh, NativeOverlapped* overlapped);

        public static FileLock Lock(FileStream fs, bool exclusive, long offset, long length, bool keepOpen = true)
        {
            LockFile(fs.SafeFileHandle, exclusive, offset, length);

            return new FileLock
            {
                Offset = offset,
                Length = length,
                FileStream = fs,
                KeepOpenFileStream = keepOpen
            };
        }

        /// <summary>
        /// Exchanges all four properties, so afterwards each object unlocks, and by the swapped
        /// flag disposes, what the other held.
        /// </summary>
        public void Swap(FileLock flock)
        {
            long temp = this.Offset;
            this.Offset = flock.Offset;
            flock.Offset = temp;

            temp = this.Length;
            this.Length = flock.Length;
            flock.Length = temp;

            FileStream fstemp = this.FileStream;
            this.FileStream = flock.FileStream;
            flock.FileStream = fstemp;

            bool btemp = this.KeepOpenFileStream;
            this.KeepOpenFileStream = flock.KeepOpenFileStream;
            flock.KeepOpenFileStream = btemp;
        }

        /// <summary>
        /// Setting FileStream to null makes a second call, or Dispose after Unlock, do nothing; the
        /// handle check skips the unlock when the stream was already closed elsewhere.
        /// </summary>
        public void Unlock()
        {
            if (this.FileStream != null)
            {
                var handle = this.FileStream.SafeFileHandle;
                if (!handle.IsInvalid && !handle.IsClosed)
                {
                    UnlockFile(handle, this.Offset, this.Length);
                }
                if (!this.KeepOpenFileStream)
                {
                    this.FileStream.Dispose();
                }
                this.FileStream = null;
            }
        }

        public void Dispose()
        {
            Unlock();
            GC.SuppressFinalize(this);
        }

        private static unsafe bool LockFile(SafeFileHandle handle, bool exclusive, long offset, long length)
        {
            var overlapped = OverlappedFromOffset(offset);
            // Pack builds a NativeOverlapped carrying the offset; it must be released with
            // Overlapped.Free after the call.
            var nativeOverlapped = overlapped.Pack(null, null);
            // Without the fail-immediately flag, LockFileEx waits until the range can be locked; 0
            // asks for a shared lock.
            uint flagExclusive = exclusive ? LOCKFILE_EXCLUSIVE_LOCK : 0;
            // The length is split into two 32-bit halves: 0x100000005 gives low 5 and high 1.
            bool ok = LockFileEx(handle, flagExclusive, 0, (int)length, (int)(length >> 32), nativeOverlapped);
            Overlapped.Free(nativeOverlapped);
            return ok;
        }

        private static unsafe bool UnlockFile(SafeFileHandle handle, long offset, long length)
        {
            var overlapped = OverlappedFromOffset(offset);
            var nativeOverlapped = overlapped.Pack(null, null);
            bool ok = UnlockFileEx(handle, 0, (int)length, (int)(length >> 32), nativeOverlapped);
            Overlapped.Free(nativeOverlapped);
            return ok;
        }

        private static Overlapped OverlappedFromOffset(long offset)
        {
            // For example offset 0x200000010 gives OffsetHigh 2 and OffsetLow 16.
            return new Overlapped
            {
                OffsetHigh = (int)(offset >> 32),
                OffsetLow = (int)(offset)
            };
        }
    }
}
