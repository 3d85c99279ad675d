/*
 * Keeps the table of virtual serial ports keyed by device serial number and manages their
 * lifetime. InitVirtualPort adds ports, deletePort removes them, and Write forwards bytes to the
 * port found by serial number. Work that touches the host Panel runs on the WPF dispatcher thread.
 * CreateModem runs an external install tool and hands back its output.
 */
using AxVSPortLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using CyroTo.Abstractions;
using CyroTo.Utils;
using CyroTo.VirtualPort.Utils;

namespace CyroTo.VirtualPort.Communication
{
    class CommandSender
    {
        private const string LOG_GROUP = "VitrulPort";
        private readonly ISimpleLogger logger;

        public CommandSender(ISimpleLogger simpleLogger)
        {
            this.logger = simpleLogger ?? throw new ArgumentNullException(nameof(simpleLogger));
            vitrulPorts = new ConcurrentDictionary<string, VritualSerialPort>();
        }
        ConcurrentDictionary<string, VritualSerialPort> vitrulPorts;

        internal ConcurrentDictionary<string, VritualSerialPort> VitrulPorts => vitrulPorts;

        public bool InitVirtualPort(string comPort, string SerialNum,Panel control)
        {
            bool r = false;
            try
            {
                // A serial number that is already present keeps its existing port and ignores the
                // new comPort, so the result is that port's creatFlag. The add factory may run
                // more than once under contention, which ConcurrentDictionary allows.
                r = vitrulPorts.AddOrUpdate(SerialNum, (k)=>
                {
                    return new VritualSerialPort(logger, comPort,control);

                },(k,v)=>
                {
                    return v;
                }).creatFlag;

                return r;

            }
            catch(Exception ex)
            {
                logger.Error($"InitVirtualPort {comPort} {SerialNum} failed!", ex, LOG_GROUP);
            }

            return false;

        }

        

        public Task<bool> deletePort(string comPort, string SerialNum, Panel control,bool onlyBackground)
        {
            try
            {
                // The entry is removed before any cleanup, so a failure below still frees the
                // serial number for a new port. An unknown key is reported through the catch
                // block.
                if (!vitrulPorts.TryRemove(SerialNum, out var port))
                {
                    throw new KeyNotFoundException("not found Virtual " + comPort);
                }
                // The background path deletes the driver port and drops the control reference, but
                // leaves the control inside the Panel.
                if (onlyBackground)
                {
                    if (port.AxVSPortAx.IsCreated)
                    {
                        port.AxVSPortAx.Delete();
                        port.AxVSPortAx = null;
                    }
                    
                }
                else
                {
                    // The control must be removed from the Panel on the UI thread that owns it.
                    // Dispose then deletes the port and disposes the control.
                    System.Windows.Application.Current.Invoke(() => 
                    {
                        control.Controls.Remove(port.AxVSPortAx);
                    });

                    ((IDisposable)port).Dispose();
                }


                return Task.FromResult(false);
            }
            catch (Exception ex)
            {
                logger.Error($"deletePort {comPort} {SerialNum} failed!", ex,LOG_GROUP);
            }
            return Task.FromResult(false);

        }



        [Obsolete]
        internal void DeleteAllVirtualPort()
        {
            foreach (var kv in vitrulPorts)
            {
                try
                {
                    logger.Debug("deletePort " + kv.Key, LOG_GROUP);
                    ((IDisposable)kv.Value).Dispose();
                }
                catch (Exception ex)
                {
                    logger.Error($"deletePort {kv.Key} failed!", ex, LOG_GROUP);
                }

            }
        }

        public Task<string> CreateModem(string comPort, string path)
        {
            string exePath = "";
            if(Environment.Is64BitOperatingSystem)
            {
                exePath = "ModemInstallTool64.exe";
            }else
            {
                exePath = "ModemInstallTool32.exe";
            }

            // Picks the tool by operating system bitness and runs it from path\Modem with comPort
            // as its argument. The exit code and error text are discarded, and only the output
            // string is returned.
            return Task.FromResult(ProcessExtensions.Output(Path.Combine(path, "Modem", exePath), comPort, out var exitCode, out var error));


        }

        public void Write(string sn,byte[] data)
        {
            // An unknown serial number is ignored without error.
            if(vitrulPorts.TryGetValue(sn,out var port))
            {
                port.AxVSPortAx.WriteArray(data);
            }
        }
    }
}
