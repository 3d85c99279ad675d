using System;
using System.IO;
using System.Windows.Forms;
using Tests.Shared;

namespace EltaTia.Tests
{
    /// <summary>The cloud stand-in, with EltaTia's config/config.json (beside the test's program) pointing at it.</summary>
    public sealed class EltaTiaCloud : StandIn
    {
        private readonly string hostConfigDir = Path.Combine(Application.StartupPath, "config");

        public EltaTiaCloud()
        {
            // EltaTia reads config/config.json beside the program: here beside the test host for
            // the code run in this process, and beside EltaTia.exe for the program started.
            foreach (string configDir in new[] { hostConfigDir, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config") })
            {
                Directory.CreateDirectory(configDir);
                File.WriteAllText(Path.Combine(configDir, "config.json"), $@"{{
  ""customTitle"": """", ""IsAuto"": false, ""IsPwd"": false, ""LastUser"": """", ""LastLoginType"": ""0"", ""Token"": """", ""Log"": 1,
  ""domin"": ""{Http}"", ""apiInter"": ""{Http}"", ""apiInterT"": ""{Http}"", ""updateUrl"": ""{Http}"",
  ""MqttUrl"": """", ""HisUrl"": """", ""updateCheckTime"": 0, ""ApiTimeOut"": 0, ""PLCNetAddr"": """"
}}");
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            if (Path.GetFullPath(Application.StartupPath) != Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar))
            {
                Directory.Delete(hostConfigDir, true);
            }
        }
    }
}
