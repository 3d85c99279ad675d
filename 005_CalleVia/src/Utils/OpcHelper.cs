/*
 * Helpers for controlling the external EltaTia process from anywhere in the app.
 * CloseOpcWithOutConnected asks a running instance to shut down over a named pipe and kills every
 * EltaTia process when the reply matches or the pipe fails. It always turns autostart off in the
 * opcserver86 JSON config. CloseOpc instead hands the shutdown to the main window's CloseOpc,
 * falling back to killing the processes. StartOpcClassic launches the process, and
 * CheckIsOpcClassicRun detects it through the same named mutex the OPC panel uses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CyroTo.UI.Wpf;
using CyroTo.Utils;

namespace CalleVia.Utils
{
    internal static class OpcHelper
    {
        /// <summary>
        /// Request sent over the pipe. CloseCmdRecv is the reply that counts as acknowledgement.
        /// </summary>
        public static readonly byte[] CloseCmd = new byte[] { 0, 1 };
        public static readonly byte[] CloseCmdRecv = new byte[2];
        public const string OPC_PIPE_NAME = "OpcOperationPipe";
        public static void CloseOpcWithOutConnected()
        {
            try
            {
                if(CheckIsOpcClassicRun())
                {
                    byte[] buf = new byte[2];

                    NamedPipeClientStream pipeClient = new(".",
                        OpcHelper.OPC_PIPE_NAME,
                        PipeDirection.InOut,
                        PipeOptions.None,
                        TokenImpersonationLevel.Impersonation);

                    // Times out after 5 milliseconds. A timeout throws and leads to the kill
                    // fallback in the catch.
                    pipeClient.Connect(5);
                    pipeClient.Write(OpcHelper.CloseCmd, 0, 2);
                    // The reply in buf is compared byte by byte with CloseCmdRecv. If they differ,
                    // nothing is killed and only the finally block runs.
                    pipeClient.Read(buf, 0, buf.Length);

                    if(buf.AsSpan().SequenceCompareTo(CloseCmdRecv.AsSpan()) == 0)
                    {
                        Process[] opcClassicProcessess = System.Diagnostics.Process.GetProcessesByName("EltaTia");
                        foreach(var p in opcClassicProcessess)
                        {
                            MethodExtensions.TryDo(() => p.Kill());
                        }
                    }
                }
                
            }          
            catch(Exception)
            {
                // Any failure above, such as no pipe server, falls back to killing all EltaTia
                // processes. TryDo and the empty catch keep errors from escaping.
                try
                {
                    Process[] opcClassicProcessess = System.Diagnostics.Process.GetProcessesByName("EltaTia");
                    foreach(var p in opcClassicProcessess)
                    {
                        MethodExtensions.TryDo(() => p.Kill());
                    }
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    // Runs whether or not the shutdown worked, so EltaTia is left with autostart
                    // off.
                    SetAutoStartNew("opcserver86",false);
                }
                catch
                {
                }
            }
        }

        public static void CloseOpc()
        {
            try
            {
                if(CheckIsOpcClassicRun())
                {
                    // Reads MainWindow through Application.Current.Invoke so the window is
                    // accessed on its own thread. If it is not a MainWindow, nothing is done.
                    MainWindow? mainWindow = Application.Current.Invoke(() => Application.Current.MainWindow as MainWindow);
                    mainWindow?.CloseOpc();
                }
            }
            catch
            {
                try
                {
                    Process[] opcClassicProcessess = System.Diagnostics.Process.GetProcessesByName("EltaTia");
                    foreach(var p in opcClassicProcessess)
                    {
                        MethodExtensions.TryDo(() => p.Kill());
                    }
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Starts EltaTia with "&lt;loggedType&gt; &lt;account&gt;" as its arguments and writes the password
        /// or token to its standard input, where other processes can't read it.
        /// </summary>
        public static Process StartOpcClassic(string exePath, string args, string secret)
        {
            var process = Process.Start(new ProcessStartInfo(exePath, args) { UseShellExecute = false, RedirectStandardInput = true });
            process.StandardInput.WriteLine(secret);
            // Closing standard input after the one line ends the child's input stream.
            process.StandardInput.Close();
            return process;
        }

        public static bool CheckIsOpcClassicRun()
        {
            using Mutex mutex = new Mutex(true, "EltaTia", out bool newMutex);
            return !newMutex;
        }
        /// <summary>
        /// Marked obsolete as an error, so any call to it fails to compile.
        /// </summary>
        [Obsolete("use SetAutoStartNew",true)]
        public static void SetAutoStart(string path, bool auto)
        {
            //old xml config
            string configPath = Path.Combine(path, "EltaTia.exe.config");
            var document = XDocument.Load(configPath);
            
            // First throws when no appSettings entry has the key IsAuto.
            var AppIsAutoConfig = document.Element("configuration").Element("appSettings").Elements().First(i => i.Attribute("key").Value.Equals("IsAuto"));
            AppIsAutoConfig.SetAttributeValue("value", auto);
            document.Save(configPath);
        }
        public static void SetAutoStartNew(string path, bool auto)
        {
            string configPath = Path.Combine(path,"config", "config.json");

            JObject jObject = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(configPath));
            // The indexer adds IsAuto when it is missing or replaces it otherwise. Other keys are
            // kept when the file is rewritten with indentation.
            jObject["IsAuto"] = auto;
            File.WriteAllText(configPath, JsonConvert.SerializeObject(jObject,Formatting.Indented));
        }
    }
}
