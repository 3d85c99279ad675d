/*
 * Declares two contracts. One is a link that can be started and closed and that reports its COM
 * name and modes. The other is a manager that creates, deletes and writes to virtual ports keyed
 * by serial number, and sends mode commands to devices.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using CyroTo.VirtualPort.Communication;

namespace CyroTo.VirtualPort.Abstractions
{
    public interface IVPLinker
    {
        Task Start();

        Task Close(bool throwError);
        string ComName { get;}
        bool IsSyncBaudRate { get; }
        bool IsModem { get; }
    }

    public interface IVirtualTranManager
    {
        ConcurrentDictionary<string, VritualSerialPort> VitrulPorts { get; }
        Task<bool> SendCloudChangeMode(string devId, TimeSpan timeout);

        bool CreateVirtualPort(string comport, string serialNum);

        Task<bool> SyncSerialParam(string devId, TimeSpan timeout, params object[] cmds);

        Task<string> CreateModem(string comport, string path);

        Task<bool> ToDeviceRenewal(string devId, TimeSpan timeout, int time);
        Task<bool> ExitExclusiveMode(string devId, TimeSpan timeout);

        Task<bool> DeleteVirtualPort(string comport, string SerialNum, bool onlyBackground = false);

        [Obsolete]
        void DeleteAllVirtualPort();

        /// <summary>
        /// sn is the serial number the port was registered under when it was created.
        /// </summary>
        Task WriteAsync(string sn, byte[] data);

        void Preheat();
        
    }

}
