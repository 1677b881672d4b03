/*
 * A pseudo-terminal pair from libc (posix_openpt, grantpt, unlockpt, ptsname), standing in for the
 * serial cable between the mount and the driver. The simulator reads and writes the master; the
 * driver opens the slave path as its COM port. The simulator keeps a slave descriptor of its own
 * open (in raw mode), so the master never reads EIO while the driver closes and reopens the port.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BELLELIX.MountSim
{
    internal sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 0x2;
        private const int O_NOCTTY = 0x100;
        private const int TCSANOW = 0;
        private const short POLLIN = 0x1;
        private const int EINTR = 4;
        private const int EAGAIN = 11;

        private int _masterFd = -1;
        private int _slaveFd = -1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int action, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll([In, Out] PollFd[] fds, UIntPtr count, int timeoutMs);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, UIntPtr count);

        /// <summary>
        /// The slave's path (for example /dev/pts/3): the port name to give the driver.
        /// </summary>
        public string SlavePath { get; private set; }

        /// <summary>
        /// Opens a new pair, puts it in raw mode and keeps the slave open.
        /// </summary>
        public static PseudoTerminal Open()
        {
            var pty = new PseudoTerminal();
            try
            {
                pty._masterFd = Check(posix_openpt(O_RDWR | O_NOCTTY), "posix_openpt");
                Check(grantpt(pty._masterFd), "grantpt");
                Check(unlockpt(pty._masterFd), "unlockpt");
                IntPtr name = ptsname(pty._masterFd);
                if (name == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "ptsname failed");
                }
                pty.SlavePath = Marshal.PtrToStringAnsi(name);
                pty._slaveFd = Check(open(pty.SlavePath, O_RDWR | O_NOCTTY), "open " + pty.SlavePath);
                // No echo, no line editing, no CR/LF translation: bytes pass as they are, as on a
                // serial line. termios is 60 bytes on Linux; the buffer is larger to be safe.
                var termios = new byte[256];
                Check(tcgetattr(pty._slaveFd, termios), "tcgetattr");
                cfmakeraw(termios);
                Check(tcsetattr(pty._slaveFd, TCSANOW, termios), "tcsetattr");
                return pty;
            }
            catch
            {
                pty.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reads what the driver has written, waiting at most timeoutMs (-1: forever). Returns the
        /// number of bytes read, 0 on timeout.
        /// </summary>
        public int Read(byte[] buffer, int timeoutMs)
        {
            var fds = new[] { new PollFd { Fd = _masterFd, Events = POLLIN } };
            while (true)
            {
                int ready = poll(fds, (UIntPtr)1, timeoutMs);
                if (ready == 0)
                {
                    return 0;
                }
                if (ready < 0)
                {
                    if (Marshal.GetLastWin32Error() == EINTR)
                    {
                        continue;
                    }
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "poll failed");
                }
                long n = (long)read(_masterFd, buffer, (UIntPtr)buffer.Length);
                if (n > 0)
                {
                    return (int)n;
                }
                int errno = Marshal.GetLastWin32Error();
                if (n < 0 && (errno == EINTR || errno == EAGAIN))
                {
                    continue;
                }
                throw new Win32Exception(errno, "read failed");
            }
        }

        /// <summary>
        /// Sends a whole reply to the driver in one write.
        /// </summary>
        public void Write(byte[] data)
        {
            int offset = 0;
            while (offset < data.Length)
            {
                byte[] chunk = offset == 0 ? data : Slice(data, offset);
                long n = (long)write(_masterFd, chunk, (UIntPtr)chunk.Length);
                if (n < 0)
                {
                    if (Marshal.GetLastWin32Error() == EINTR)
                    {
                        continue;
                    }
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "write failed");
                }
                offset += (int)n;
            }
        }

        public void Dispose()
        {
            if (_slaveFd >= 0)
            {
                close(_slaveFd);
                _slaveFd = -1;
            }
            if (_masterFd >= 0)
            {
                close(_masterFd);
                _masterFd = -1;
            }
        }

        private static byte[] Slice(byte[] data, int offset)
        {
            var rest = new byte[data.Length - offset];
            Array.Copy(data, offset, rest, 0, rest.Length);
            return rest;
        }

        private static int Check(int result, string what)
        {
            if (result < 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), what + " failed");
            }
            return result;
        }
    }
}
