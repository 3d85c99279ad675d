using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using EltaTia.Configurations;
using EltaTia.Utils;

namespace EltaTia
{
    internal static class Program
    {
        /// <summary>
        /// CalleVia probes this mutex to see whether EltaTia runs (OpcHelper.CheckIsOpcClassicRun).
        /// </summary>
        public const string MUTEX_NAME = "EltaTia";
        /// <summary>
        /// CalleVia sends the close command {0,1} on this pipe and expects {0,0} back.
        /// </summary>
        public const string PIPE_NAME = "OpcOperationPipe";

        /// <summary>
        /// args from CalleVia: "&lt;loggedType&gt; &lt;account&gt;", 0 = cert account with its token
        /// (frm_Login), 1 = cloud user with its password (frmLoginCloud); the password or token comes
        /// as the first line of standard input, or as a third argument. Started by hand (no args),
        /// the form of the last sign-in (config LastLoginType) is shown.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            using (new Mutex(true, MUTEX_NAME, out bool createdNew))
            {
                if (!createdNew || !LockOnUnix())
                {
                    return;
                }
                SerilogWrapper.instance = new SerilogWrapper();
                SeriErrlogWrapper.instance = new SeriErrlogWrapper();
                new Thread(ServePipe) { IsBackground = true }.Start();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var loginParam = args.Length > 1 ? Tuple.Create(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : Console.In.ReadLine() ?? "") : null;
                int loginType = loginParam?.Item1 ?? (new ConfigHelper().GetConfigCoreAsync().LastLoginType == "1" ? 1 : 0);
                Form login = loginType == 1 ? (Form)new frmLoginCloud(loginParam) : new frm_Login(loginParam);
                if (login.ShowDialog() == DialogResult.OK)
                {
                    Application.Run(new frmMain());
                }
            }
        }

        /// <summary>
        /// Answers CalleVia's close command, stops the OPC server and ends the program.
        /// </summary>
        private static void ServePipe()
        {
            while (true)
            {
                using (var pipe = new NamedPipeServerStream(PIPE_NAME, PipeDirection.InOut))
                {
                    pipe.WaitForConnection();
                    var cmd = new byte[2];
                    if (pipe.Read(cmd, 0, 2) == 2 && cmd[0] == 0 && cmd[1] == 1)
                    {
                        pipe.Write(new byte[] { 0, 0 }, 0, 2);
                        pipe.Flush();
                        fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, "OpcOperationPipe----关闭"));
                        frmMain.osi?.StopOpcServer();
                        Environment.Exit(0);
                    }
                }
            }
        }

        // Mono does not share a named mutex between processes; on Unix an flock on a file in the
        // temp folder is held beside it for the life of the process. Windows is left to the mutex.
        [DllImport("libc")]
        private static extern int open(string path, int flags, int mode);
        [DllImport("libc")]
        private static extern int flock(int fd, int operation);

        private static bool LockOnUnix()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return true;
            }
            int fd = open(Path.Combine(Path.GetTempPath(), MUTEX_NAME + ".lock"), 0x42 /* O_RDWR|O_CREAT */, 438 /* 0666 */);
            return fd < 0 || flock(fd, 6 /* LOCK_EX|LOCK_NB */) == 0;
        }
    }
}
