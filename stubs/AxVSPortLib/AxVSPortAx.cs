// Stand-in for AxVSPortLib.AxVSPortAx, the Windows Forms wrapper of the VSPort virtual serial port ActiveX
// driver (a Windows device driver that can't be had here). Only the members and events CyroTo.VirtualPort and
// the product parts use. A port is a pseudo-terminal: CreatePort("COM5") makes a pty whose far end is linked at
// <temp>/vsport/COM5, so any serial program can open it. Bytes that program writes raise OnRxChar and are read
// with ReadArray; bytes given to WriteArray come out of the far end. Raised here: OnRxChar, and OnBaudRate then
// OnLineControl (Windows codes: parity 0-4 none/odd/even/mark/space, stop bits 0 = one, 2 = two) when that program
// changes the line settings (e.g. stty -F <link> 9600 cstopb); a Linux pty keeps no word length or parity (8, none).
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace AxVSPortLib
{
    public class AxVSPortAx : Control, ISupportInitialize
    {
        static readonly ConcurrentDictionary<string, PtyPort> ports = new ConcurrentDictionary<string, PtyPort>(StringComparer.OrdinalIgnoreCase);
        PtyPort port;

        public event _IVSPortAxEvents_OnRxCharEventHandler OnRxChar;
        public event _IVSPortAxEvents_OnDTREventHandler OnDTR;
        public event _IVSPortAxEvents_OnRTSEventHandler OnRTS;
        public event _IVSPortAxEvents_OnRINGEventHandler OnRING;
        public event _IVSPortAxEvents_OnOpenCloseEventHandler OnOpenClose;
        public event _IVSPortAxEvents_OnTimeoutsEventHandler OnTimeouts;
        public event _IVSPortAxEvents_OnLineControlEventHandler OnLineControl;
        public event _IVSPortAxEvents_OnHandflowEventHandler OnHandflow;
        public event _IVSPortAxEvents_OnSpecialCharsEventHandler OnSpecialChars;
        public event _IVSPortAxEvents_OnBaudRateEventHandler OnBaudRate;
        public event _IVSPortAxEvents_OnEventEventHandler OnEvent;
        public event _IVSPortAxEvents_OnBreakEventHandler OnBreak;

        /// <summary>Path where the far end of a port is linked.</summary>
        public static string PortPath(string name) => Path.Combine(Path.GetTempPath(), "vsport", name);

        public void BeginInit() { }
        public void EndInit() { }

        public bool IsCreated => port != null;

        public bool CreatePort(string name)
        {
            var p = new PtyPort(name);
            if (!ports.TryAdd(name, p)) { p.Close(); return false; }
            Take(p);
            return true;
        }

        /// <summary>Takes over a port created earlier under this name.</summary>
        public bool Attach(string name)
        {
            if (!ports.TryGetValue(name, out var p)) return false;
            Take(p);
            return true;
        }

        void Take(PtyPort p)
        {
            port = p;
            p.Received = n => OnRxChar?.Invoke(this, new _IVSPortAxEvents_OnRxCharEvent(n));
            p.LineChanged = l =>
            {
                OnBaudRate?.Invoke(this, new _IVSPortAxEvents_OnBaudRateEvent { baudrate = l.baud });
                OnLineControl?.Invoke(this, new _IVSPortAxEvents_OnLineControlEvent { wordLength = l.wordLength, parity = l.parity, stopBits = l.stopBits });
            };
        }

        public void SetStrictBaudrate(bool strict) { }

        public object ReadArray(int count) => port?.Read(count) ?? new byte[0];

        public void WriteArray(object data)
        {
            if (port == null) throw new InvalidOperationException("port not created");
            port.Write((byte[])data);
        }

        public void Delete()
        {
            var p = port;
            port = null;
            if (p != null && ports.TryRemove(p.Name, out _)) p.Close();
        }

        /// <summary>One pty: the master end stays here, the slave end is held open (raw) so reads block.</summary>
        class PtyPort
        {
            const int O_RDWR = 2, O_NOCTTY = 0x100;
            const uint TCGETS2 = 0x802C542A;
            const int CSTOPB = 0x40, PARENB = 0x100, PARODD = 0x200, CMSPAR = 0x40000000;
            readonly int master, slave;
            readonly string link;
            readonly MemoryStream rx = new MemoryStream();
            volatile bool running = true;
            internal readonly string Name;
            internal Action<int> Received;
            internal Action<(int baud, int wordLength, int parity, int stopBits)> LineChanged;
            (int baud, int wordLength, int parity, int stopBits) line;

            internal PtyPort(string name)
            {
                Name = name;
                master = posix_openpt(O_RDWR | O_NOCTTY);
                if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) throw new IOException("pty failed");
                var slavePath = Marshal.PtrToStringAnsi(ptsname(master));
                slave = open(slavePath, O_RDWR | O_NOCTTY);
                var tio = new byte[256];
                tcgetattr(slave, tio); cfmakeraw(tio); tcsetattr(slave, 0, tio);
                link = PortPath(name);
                Directory.CreateDirectory(Path.GetDirectoryName(link));
                File.Delete(link);
                symlink(slavePath, link);
                line = Line();
                new Thread(ReadLoop) { IsBackground = true, Name = "vsport " + name }.Start();
            }

            void ReadLoop()
            {
                var buf = new byte[4096];
                var pfd = new int[2];
                while (running)
                {
                    var now = Line();
                    if (now != line) LineChanged?.Invoke(line = now);
                    pfd[0] = master; pfd[1] = 1; // POLLIN
                    if (poll(pfd, 1, 200) <= 0) continue;
                    var n = read(master, buf, (IntPtr)buf.Length).ToInt32();
                    if (n <= 0) continue;
                    lock (rx)
                    {
                        rx.Seek(0, SeekOrigin.End);
                        rx.Write(buf, 0, n);
                    }
                    Received?.Invoke(n);
                }
            }

            /// <summary>The line settings of the far end (the slave's termios, with its baud rate as a number).</summary>
            (int, int, int, int) Line()
            {
                var t = new byte[44]; // struct termios2
                if (ioctl(slave, TCGETS2, t) != 0) return line; // closed
                int c = BitConverter.ToInt32(t, 8);
                int parity = (c & PARENB) == 0 ? 0 : ((c & CMSPAR) != 0 ? 3 : 1) + ((c & PARODD) != 0 ? 0 : 1);
                return (BitConverter.ToInt32(t, 40), 5 + (c >> 4 & 3), parity, (c & CSTOPB) != 0 ? 2 : 0);
            }

            internal byte[] Read(int count)
            {
                lock (rx)
                {
                    var all = rx.ToArray();
                    count = Math.Min(count, all.Length);
                    var r = new byte[count];
                    Array.Copy(all, r, count);
                    rx.SetLength(0);
                    rx.Write(all, count, all.Length - count);
                    return r;
                }
            }

            internal void Write(byte[] data)
            {
                if (write(master, data, (IntPtr)data.Length).ToInt64() != data.Length) throw new IOException("write failed");
            }

            internal void Close()
            {
                running = false;
                File.Delete(link);
                close(slave);
                close(master);
            }

            [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
            [DllImport("libc")] static extern int grantpt(int fd);
            [DllImport("libc")] static extern int unlockpt(int fd);
            [DllImport("libc")] static extern IntPtr ptsname(int fd);
            [DllImport("libc")] static extern int open(string path, int flags);
            [DllImport("libc")] static extern int close(int fd);
            [DllImport("libc")] static extern int tcgetattr(int fd, byte[] tio);
            [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] tio);
            [DllImport("libc")] static extern void cfmakeraw(byte[] tio);
            [DllImport("libc")] static extern int ioctl(int fd, ulong request, byte[] arg);
            [DllImport("libc")] static extern int symlink(string target, string link);
            [DllImport("libc")] static extern int poll(int[] fds, int nfds, int timeout);
            [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
            [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        }
    }
}
