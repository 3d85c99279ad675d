using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Tests.Shared
{
    /// <summary>
    /// Test helper: stubs/CloudStandIn on free 127.0.0.1 ports (or inside a network namespace), its output kept,
    /// and calls to its own /standin/ endpoints.
    /// </summary>
    public class StandIn : IDisposable
    {
        /// <summary>Names of seed gateways: the tests take their ids from the cloud list, as the device tree does.</summary>
        public const string Gateway510 = "PLC-510-A", Gateway210 = "PLC-210-B";
        public static readonly string Root = FindRoot();
        public int HttpPort { get; private set; }
        public int MqttPort { get; private set; }
        public string Http => "http://127.0.0.1:" + HttpPort;
        public readonly ConcurrentQueue<string> Output = new ConcurrentQueue<string>();
        readonly Process process;

        /// <param name="args">further stand-in arguments</param>
        /// <param name="seed">edits the text of seed.json for this run</param>
        /// <param name="netns">network namespace to run it in</param>
        public static StandIn Start(string args, Func<string, string> seed = null, string netns = null) => new StandIn(args, seed, netns);

        /// <summary>With no UDP gateway (xunit fixtures need a single public constructor).</summary>
        public StandIn() : this("--udp-port 0", null, null) { }

        protected StandIn(string args, Func<string, string> seed, string netns)
        {
            var dir = Path.Combine(Root, "stubs", "CloudStandIn");
            var seedFile = Path.Combine(dir, "seed.json");
            if (seed != null)
            {
                var text = seed(File.ReadAllText(seedFile));
                File.WriteAllText(seedFile = Path.GetTempFileName(), text);
            }
            // A port taken between FreePort and the stand-in's bind ends it: then try other ports.
            for (var attempt = 1; ; attempt++)
            {
                HttpPort = FreePort();
                MqttPort = FreePort();
                var cmd = $"\"{Path.Combine(dir, "bin/Debug/net10.0/CloudStandIn.dll")}\" --http-port {HttpPort} --mqtt-port {MqttPort} --seed \"{seedFile}\" {args}";
                process = Process.Start(new ProcessStartInfo(netns == null ? "dotnet" : "ip", netns == null ? cmd : $"netns exec {netns} dotnet {cmd}")
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir });
                process.OutputDataReceived += (s, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
                process.BeginOutputReadLine();
                if (Until(() => Output.Contains("[standin] ready") || process.HasExited, 60) && !process.HasExited) break;
                Stop();
                if (attempt == 3) throw new InvalidOperationException("stand-in did not start: " + string.Join("\n", Output));
            }
            if (seed != null) File.Delete(seedFile);
        }

        public string Get(string pathAndQuery)
        {
            using (var web = new WebClient()) return web.DownloadString(Http + pathAndQuery);
        }

        public string Post(string pathAndQuery)
        {
            using (var web = new WebClient()) return web.UploadString(Http + pathAndQuery, "");
        }

        public static bool Until(Func<bool> done, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "CalleVia.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        void Stop()
        {
            try { process.Kill(); process.WaitForExit(3000); } catch (InvalidOperationException) { }
            process.Dispose();
        }

        public virtual void Dispose() => Stop();
    }

    /// <summary>A network namespace of the test's own (ip netns), so broadcasts never reach the machine's interfaces.</summary>
    public sealed class NetNs : IDisposable
    {
        static int count;
        public readonly string Name = $"cvt{Process.GetCurrentProcess().Id}n{Interlocked.Increment(ref count)}";

        public NetNs() => Ip($"netns add {Name}");

        public void Dispose()
        {
            MovePoolThreadsBack();
            Ip($"netns del {Name}");
        }

        /// <summary>
        /// Pool threads that Mono starts from inside the namespace (for work the code there queues) stay in it: move
        /// them back, so that later tests of this process reach 127.0.0.1 again.
        /// </summary>
        static void MovePoolThreadsBack()
        {
            var rootNs = Link("/proc/self/ns/net");
            var root = open("/proc/self/ns/net", 0);
            for (var end = DateTime.Now.AddSeconds(5); DateTime.Now < end && Directory.GetDirectories("/proc/self/task").Any(t => Link(t + "/ns/net") is string ns && ns != "" && ns != rootNs);)
                Task.WaitAll(Enumerable.Range(0, 2 * Environment.ProcessorCount).Select(_ => Task.Run(() => { setns(root, 0x40000000); Thread.Sleep(50); })).ToArray());
            close(root);
        }

        static string Link(string path)
        {
            var buf = new byte[64];
            var n = readlink(path, buf, buf.Length);
            return n > 0 ? System.Text.Encoding.ASCII.GetString(buf, 0, (int)n) : "";
        }

        /// <summary>Runs an ip command inside the namespace.</summary>
        public void Exec(string args) => Ip($"netns exec {Name} ip {args}");

        /// <summary>Runs the action on a thread that has joined the namespace: the sockets it opens live there.</summary>
        public void Run(Action action)
        {
            Exception error = null;
            var t = new Thread(() =>
            {
                try
                {
                    var fd = open("/var/run/netns/" + Name, 0);
                    if (fd < 0 || setns(fd, 0x40000000) != 0) throw new InvalidOperationException("setns failed");
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            t.Start();
            t.Join();
            if (error != null) throw new Exception("in namespace " + Name, error);
        }

        static void Ip(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException($"ip {args}: {err}");
            }
        }

        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int setns(int fd, int nstype);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern long readlink(string path, byte[] buf, long size);
    }
}
