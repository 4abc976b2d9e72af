// Stand-in for the EvalKit hardware: the pseudo-terminal the stand-in board answers on (Linux libc).
using System.Runtime.InteropServices;

namespace EvalKitBoard
{
    sealed class Pty : IDisposable
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0;
        const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc.so.6", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc.so.6", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc.so.6", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc.so.6")] static extern IntPtr ptsname(int fd);
        [DllImport("libc.so.6", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc.so.6")] static extern int close(int fd);
        [DllImport("libc.so.6", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc.so.6")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc.so.6", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc.so.6", SetLastError = true)] static extern int poll([In, Out] PollFd[] fds, nuint count, int timeout);
        [DllImport("libc.so.6", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc.so.6", SetLastError = true)] static extern nint write(int fd, byte[] buffer, nint count);

        readonly int master, slave;

        public string Name { get; }

        public Pty()
        {
            master = Check(posix_openpt(O_RDWR | O_NOCTTY));
            Check(grantpt(master));
            Check(unlockpt(master));
            Name = Marshal.PtrToStringAnsi(ptsname(master));
            // The stand-in keeps the slave open itself: the master never sees EIO when the client closes the port.
            slave = Check(open(Name, O_RDWR | O_NOCTTY));
            byte[] termios = new byte[256];
            Check(tcgetattr(slave, termios));
            cfmakeraw(termios);
            Check(tcsetattr(slave, TCSANOW, termios));
        }

        static int Check(int result)
        {
            if (result < 0) throw new IOException("pty: " + Marshal.GetLastPInvokeErrorMessage());
            return result;
        }

        /// <summary>Reads what the client sent; 0 if nothing came within timeoutMs.</summary>
        public int Read(byte[] buffer, int timeoutMs)
        {
            PollFd[] fds = { new PollFd { fd = master, events = POLLIN } };
            if (poll(fds, 1, timeoutMs) <= 0 || (fds[0].revents & POLLIN) == 0) return 0;
            return (int)Math.Max(0, read(master, buffer, buffer.Length));
        }

        /// <summary>Writes the bytes in one write call.</summary>
        public void Write(byte[] bytes)
        {
            write(master, bytes, bytes.Length);
        }

        public void Dispose()
        {
            close(slave);
            close(master);
        }
    }
}
