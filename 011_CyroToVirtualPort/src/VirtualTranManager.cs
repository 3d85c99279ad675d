/*
 * Implements IVirtualTranManager over one CommandSender and an IMqttManager. Device mode commands
 * go to the MQTT extension methods. Port creation, deletion and writes go to CommandSender, and
 * all of them share the Panel built by Preheat. Preheat must run before CreateVirtualPort so ports
 * have a host. While the Panel is still null, the port constructor fails and creation returns
 * false.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

using CyroTo.Abstractions;
using CyroTo.VirtualPort.Abstractions;
using CyroTo.VirtualPort.Communication;
using CyroTo.VirtualPort.Utils;

namespace CyroTo.VirtualPort
{
    class VirtualTranManager : IVirtualTranManager
    {
        private readonly IMqttManager mqttManager;
        private readonly ISimpleLogger logger;
        private readonly CommandSender cs;
        /// <summary>
        /// Host Panel for every port control; only Preheat sets it.
        /// </summary>
        Panel control;
        Stopwatch stopwatch = new Stopwatch();
        public VirtualTranManager(ISimpleLogger simpleLogger, IMqttManager mqttManager)
        {
            this.mqttManager = mqttManager ?? throw new ArgumentNullException(nameof(mqttManager));
            this.logger = simpleLogger ?? throw new ArgumentNullException(nameof(simpleLogger));
            this.cs = new CommandSender(simpleLogger);
        }

        public ConcurrentDictionary<string, VritualSerialPort> VitrulPorts => cs.VitrulPorts;

        public void Preheat()
        {
            // A Panel is built on the dispatcher thread, and one AxVSPortAx is added, initialised
            // and cleared away again before the empty Panel is kept for later ports.
            control = System.Windows.Application.Current.Invoke(() =>
            {
                Panel control = new Panel();
                var port = new AxVSPortLib.AxVSPortAx();
                ((System.ComponentModel.ISupportInitialize)(port)).BeginInit();

                control.Controls.Add(port);
                ((System.ComponentModel.ISupportInitialize)(port)).EndInit();
                control.Controls.Clear();

                return control;
            });
        }


        public Task<bool> SendCloudChangeMode(string devId, TimeSpan timeout)
        {
            return this.mqttManager.PublishA_TChangeMode(devId, timeout);

        }

        public Task<bool> SyncSerialParam(string devId, TimeSpan timeout, params object[] cmds)
        {
            return this.mqttManager.PublishA_SerialCommand(devId, timeout, cmds);
        }

        public Task<bool> ToDeviceRenewal(string devId, TimeSpan timeout, int time)
        {
            return this.mqttManager.PublishA_TRenewal(devId, timeout, time);
        }

        public Task<bool> ExitExclusiveMode(string devId, TimeSpan timeout)
        {
            return this.mqttManager.PublishA_TExitExclusiveMode(devId, timeout);
        }

        public bool CreateVirtualPort(string comport, string serialNum)
        {
            // The stopwatch times the whole creation, so the logged duration matches the returned
            // result.
            stopwatch.Restart();
            var r = cs.InitVirtualPort(comport, serialNum, control);
            stopwatch.Stop();
            logger.Debug($"CreateVirtualPort {r} {stopwatch.Elapsed}", "DefaultDebug");
            return r;
        }

        public async Task<bool> DeleteVirtualPort(string comport, string SerialNum, bool onlyBackground = false)
        {
            return await cs.deletePort(comport, SerialNum, control, onlyBackground);
        }

        [Obsolete]
        public void DeleteAllVirtualPort()
        {
            cs.DeleteAllVirtualPort();
        }

        public async Task<string> CreateModem(string comport, string path)
        {
            
            return await cs.CreateModem(comport, path);
        }

        public Task WriteAsync(string sn, byte[] data)
        {
            // Write runs on a thread-pool thread. The task completes without error when no port
            // matches sn.
            return Task.Run(() =>
            {
                this.cs.Write(sn, data);
            });
        }
    }
}
