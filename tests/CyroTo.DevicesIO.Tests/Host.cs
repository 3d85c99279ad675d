using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Autofac;
using CyroTo.AutoUpdate;
using CyroTo.DependencyInjection;
using CyroTo.MEF.Abstractions;
using Tests.Shared;
using Xunit;

namespace CyroTo.DevicesIO.Tests
{
    /// <summary>
    /// Every test class marked [Collection("host")] gets this one Host, so the processes start once
    /// for all of them.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host> { }

    /// <summary>
    /// The stand-in (its UDP gateway on 127.0.0.2) and pyftpdlib for the update file, with the container built as
    /// 005's app.cs builds it and update.json pointing at both.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string GatewayIp = "127.0.0.2";
        public const string FtpUser = "upd", FtpPwd = "upd-pass";
        public readonly int FtpPort = StandIn.FreePort();
        public readonly StandIn Cloud;
        public readonly string WorkDir;
        public readonly AutofacContainerHost Container;
        readonly Process ftp;

        public Host()
        {
            Cloud = StandIn.Start($"--udp-bind {GatewayIp}", seed => seed.Replace("127.0.0.1:2121", "127.0.0.1:" + FtpPort));
            Container = App.Build(Cloud, h =>
            {
                h.Register(b => b.RegisterType<UpdateServiceAPI>());
                h.UsePlugInLib();
            });
            WorkDir = Environment.CurrentDirectory;
            File.WriteAllText(Path.Combine(WorkDir, "config", "update.json"),
                $"{{\"en\":true,\"api\":\"{Cloud.Http}\",\"credential\":true,\"ftpuser\":\"{FtpUser}\",\"ftppwd\":\"{FtpPwd}\"}}");
            Directory.CreateDirectory(Path.Combine(WorkDir, "ftp"));
            ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"\"{Path.Combine(StandIn.Root, "stubs", "UpdateFtpServer", "ftpserver.py")}\" 127.0.0.1 {FtpPort} \"{Path.Combine(WorkDir, "ftp")}\" {FtpUser} {FtpPwd}")
            { UseShellExecute = false });
            // A refused connection counts as not ready, so no test can reach the FTP server before
            // the Python process listens.
            StandIn.Until(() =>
            {
                try { using (new TcpClient("127.0.0.1", FtpPort)) return true; }
                catch (SocketException) { return false; }
            }, 30);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException once the process has exited; ignoring it lets
            // the container and cloud still be stopped.
            try { ftp.Kill(); ftp.WaitForExit(3000); } catch (InvalidOperationException) { }
            Container.Stop();
            Cloud.Dispose();
            try { Directory.Delete(WorkDir, true); } catch (IOException) { }
        }
    }
}
