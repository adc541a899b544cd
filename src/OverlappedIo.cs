/*
 * Performs one timed read or write at a time on a Windows handle opened for overlapped I/O,
 * reusing one manual-reset event and one unmanaged OVERLAPPED block per instance. Read and Write
 * both go through Io, which starts the call, waits up to the timeout, and on expiry cancels and
 * waits for the cancellation before returning. Because that state is shared, calls on one instance
 * must not run concurrently.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DualSenseRain
{
    /// <summary>
    /// Перекрывающий (overlapped) хэндл для HID: чтение неблокирующее, отменяется по таймауту
    /// (синхронный ReadFile зависшего драйвера мог бы заблокировать поток навсегда).
    /// </summary>
    internal sealed class OverlappedIo : IDisposable
    {
        /// <summary>
        /// Must be included when opening the handle, or the pending-and-wait path in Io does not
        /// apply.
        /// </summary>
        public const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        private const uint WAIT_OBJECT_0 = 0;
        private const int ERROR_IO_PENDING = 997;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateEventW(IntPtr attrs, bool manualReset, bool initialState, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ResetEvent(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr h, uint ms);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(SafeFileHandle h, IntPtr buf, uint len, IntPtr written, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle h, IntPtr buf, uint len, IntPtr read, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(SafeFileHandle h, IntPtr ov, out uint n, bool wait);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelIoEx(SafeFileHandle h, IntPtr ov);

        /// <summary>
        /// Manual-reset event, created unsignaled and stored in hEvent, so the system signals it
        /// when the operation completes.
        /// </summary>
        private readonly IntPtr evt;
        private readonly IntPtr ov;        // OVERLAPPED: Internal(8) InternalHigh(8) Offset(4,0) OffsetHigh(4,0) hEvent(ptr)
        /// <summary>
        /// Size of the unmanaged OVERLAPPED block, which depends on pointer width.
        /// </summary>
        private readonly int ovSize;

        /// <summary>
        /// 0 after success, otherwise the Win32 code recorded by the last failure or the timeout
        /// value.
        /// </summary>
        public int LastError  { get; private set; }

        public OverlappedIo()
        {
            evt = CreateEventW(IntPtr.Zero, true, false, null);
            // 8-byte pointers give 8 + 8 + 4 + 4 + 8 = 32 bytes; 4-byte pointers give 4 + 4 + 4 +
            // 4 + 4 = 20.
            ovSize = IntPtr.Size == 8 ? 32 : 20;
            ov = Marshal.AllocHGlobal(ovSize);
        }

        private void Reset()
        {
            for (int i = 0; i < ovSize; i++) Marshal.WriteByte(ov, i, 0);
            // hEvent is the last pointer slot: offset 24 in 64-bit processes, 16 in 32-bit ones.
            Marshal.WriteIntPtr(ov, ovSize - IntPtr.Size, evt);
            // Clearing the manual-reset event first keeps an earlier completion from satisfying
            // this wait.
            ResetEvent(evt);
        }

        /// <returns>прочитано байт, 0 — таймаут (операция отменена), -1 — ошибка</returns>
        public int Read(SafeFileHandle h, byte[] buffer, int length, int timeoutMs)
        {
            return Io(h, buffer, length, timeoutMs, false);
        }

        public bool Write(SafeFileHandle h, byte[] buffer, int timeoutMs)
        {
            // True only when at least one byte was written; a timeout or error gives false.
            return Io(h, buffer, buffer.Length, timeoutMs, true) > 0;
        }

        private int Io(SafeFileHandle h, byte[] buffer, int length, int timeoutMs, bool write)
        {
            // Rejects a null, invalid or closed handle before touching unmanaged state.
            if (h == null || h.IsInvalid || h.IsClosed) { LastError = 6; return -1; }
            Reset();
            // Pinned so the buffer cannot move while the kernel may still be writing into it.
            GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                IntPtr p = pin.AddrOfPinnedObject();
                bool ok = write
                    ? WriteFile(h, p, (uint)length, IntPtr.Zero, ov)
                    : ReadFile(h, p, (uint)length, IntPtr.Zero, ov);
                // On immediate success there is no waiting, and the count comes from
                // GetOverlappedResult below.
                if (!ok)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err != ERROR_IO_PENDING) { LastError = err; return -1; }
                    if (WaitForSingleObject(evt, (uint)timeoutMs) != WAIT_OBJECT_0)
                    {
                        CancelIoEx(h, ov);
                        // Blocking until the cancelled operation finishes ensures the kernel is
                        // done before the buffer is unpinned in finally.
                        GetOverlappedResult(h, ov, out _, true);
                        LastError = 1460; // ERROR_TIMEOUT
                        return 0;
                    }
                }
                // Passing false is enough here, since the operation has already completed.
                if (!GetOverlappedResult(h, ov, out uint n, false)) { LastError = Marshal.GetLastWin32Error(); return -1; }
                LastError = 0;
                return (int)n;
            }
            finally { pin.Free(); }
        }

        public void Dispose()
        {
            try { Marshal.FreeHGlobal(ov); } catch { }
            try { CloseHandle(evt); } catch { }
        }
    }
}
