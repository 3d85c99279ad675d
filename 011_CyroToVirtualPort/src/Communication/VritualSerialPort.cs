/*
 * Wraps one ActiveX virtual serial port control hosted in a caller-supplied Panel. The constructor
 * initialises COM on the calling thread and builds the control on the dispatcher thread. It then
 * creates or attaches to the named port and subscribes handlers that only log driver events.
 * creatFlag reports whether that setup succeeded and is what the port table returns when a port is
 * added. Dispose deletes the driver port and disposes the control on the dispatcher thread.
 */
using AxVSPortLib;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Windows;
using System.Windows.Forms;
using CyroTo.Abstractions;
using CyroTo.NativeClasses;
using CyroTo.VirtualPort.Utils;

namespace CyroTo.VirtualPort.Communication
{
    public class VritualSerialPort : IDisposable
    {
        private const string LOG_GROUP = "VitrulPort";
        /// <summary>
        /// This stays unassigned if construction throws before the control is returned, and Dispose
        /// sets it back to null.
        /// </summary>
        public AxVSPortAx AxVSPortAx;
        private readonly ISimpleLogger logger;
        /// <summary>
        /// True only when CreatePort or Attach succeeded and the handlers were attached; a failed
        /// constructor leaves it false.
        /// </summary>
        public bool creatFlag = false;



        internal VritualSerialPort(ISimpleLogger logger, string comport,Panel control)
        {

            // COM is initialised for the calling thread before the ActiveX control is built. The
            // catch block undoes this only when construction fails.
            Ole32Helper.CoInitialize(IntPtr.Zero);
            this.logger = logger;
            try
            {


                // The control is created, parented and initialised inside the dispatcher so it
                // belongs to the UI thread, and the finished control is handed back to this
                // thread.
                AxVSPortAx = System.Windows.Application.Current.Invoke(() =>
                 {
                     var port = new AxVSPortLib.AxVSPortAx();
                     ((System.ComponentModel.ISupportInitialize)(port)).BeginInit();

                     // Adding the control to the Panel between BeginInit and EndInit gives it a
                     // parent before the port calls below.
                     control.Controls.Add(port);
                     ((System.ComponentModel.ISupportInitialize)(port)).EndInit();


                     creatFlag = false;
                     // If creating the port fails, attaching to an existing port of that name is
                     // tried. If both fail, the control is still returned with no handlers, and
                     // creatFlag stays false.
                     if (port.CreatePort(comport) || port.Attach(comport))
                     {
                         port.OnRxChar += AxVSPortAx1_OnRxChar;
                         port.OnDTR += AxVSPortAx_OnDTR;
                         port.OnRTS += AxVSPortAx_OnRTS;
                         port.OnRING += AxVSPortAx_OnRING;
                         port.OnOpenClose += AxVSPortAx1_OnOpenClose;
                         port.OnTimeouts += AxVSPortAx_OnTimeouts;
                         port.OnLineControl += AxVSPortAx1_OnLineControl;
                         port.OnHandflow += AxVSPortAx_OnHandflow;
                         port.OnSpecialChars += AxVSPortAx_OnSpecialChars;
                         port.OnBaudRate += AxVSPortAx1_OnBaudRate;
                         port.OnEvent += AxVSPortAx_OnEvent;
                         port.OnBreak += AxVSPortAx_OnBreak;
                         port.SetStrictBaudrate(false);
                         creatFlag = true;
                         logger.Debug($"VritualSerialPort.ctro {creatFlag}", LOG_GROUP);
                     }
                     return port;
                 
                 });

            }
            catch (Exception ex)
            {
                // Any exception from the dispatcher work lands here; AxVSPortAx stays unassigned
                // and creatFlag stays false.
                logger.Error("VritualSerialPort constructors failed!", ex, LOG_GROUP);
                Ole32Helper.CoUninitialize();
            }

        }

        /// <summary>
        /// Break, event mask, special characters, handflow, timeouts, RING, RTS and DTR log at
        /// Verbose. Baud rate, open/close, line control and receive count log at Debug.
        /// </summary>
        private void AxVSPortAx_OnBreak(object sender, _IVSPortAxEvents_OnBreakEvent e)
        {

            logger.Verbose($"AxVSPortAx_OnBreak {e.bBreak}", LOG_GROUP);

        }

        private void AxVSPortAx_OnEvent(object sender, _IVSPortAxEvents_OnEventEvent e)
        {

            logger.Verbose($"AxVSPortAx_OnEvent {e.evtMask}", LOG_GROUP);

        }

        private void AxVSPortAx_OnSpecialChars(object sender, _IVSPortAxEvents_OnSpecialCharsEvent e)
        {


            logger.Verbose($"AxVSPortAx_OnSpecialChars {e.breakChar} {e.eofChar} {e.errorChar} {e.eventChar}", LOG_GROUP);
        }

        private void AxVSPortAx_OnHandflow(object sender, _IVSPortAxEvents_OnHandflowEvent e)
        {

            logger.Verbose($"AxVSPortAx_OnHandflow {e.controlHandShake} {e.flowReplace} {e.xOffLimit} {e.xOnLimit}", LOG_GROUP);
        }

        private void AxVSPortAx_OnTimeouts(object sender, _IVSPortAxEvents_OnTimeoutsEvent e)
        {

            logger.Verbose($"AxVSPortAx_OnTimeouts {e.readIntervalTimeout} {e.readTotalTimeoutConstant} {e.readTotalTimeoutMultiplier} {e.writeTotalTimeoutConstant} {e.writeTotalTimeoutMultiplier}", LOG_GROUP);
        }

        private void AxVSPortAx_OnRING(object sender, _IVSPortAxEvents_OnRINGEvent e)
        {

            logger.Verbose($"AxVSPortAx_OnRING {e.ring}", LOG_GROUP);
        }

        private void AxVSPortAx_OnRTS(object sender, _IVSPortAxEvents_OnRTSEvent e)
        {
            logger.Verbose($"AxVSPortAx_OnRTS {e.rts}", LOG_GROUP);
        }

        private void AxVSPortAx_OnDTR(object sender, _IVSPortAxEvents_OnDTREvent e)
        {

            logger.Verbose($"AxVSPortAx_OnDTR {e.dtr}", LOG_GROUP);
        }

        private void AxVSPortAx1_OnBaudRate(object sender, _IVSPortAxEvents_OnBaudRateEvent e)
        {

            logger.Debug($"AxVSPortAx1_OnBaudRate {e.baudrate}", LOG_GROUP);
        }



        private void AxVSPortAx1_OnOpenClose(object sender, _IVSPortAxEvents_OnOpenCloseEvent e)
        {
            logger.Debug($"AxVSPortAx1_OnOpenClose {e.opened}", LOG_GROUP);
        }

        private void AxVSPortAx1_OnLineControl(object sender, _IVSPortAxEvents_OnLineControlEvent e)
        {
            logger.Debug($"AxVSPortAx1_OnLineControl {e.parity} {e.stopBits} {e.wordLength}", LOG_GROUP);
        }

        void AxVSPortAx1_OnRxChar(object sender, _IVSPortAxEvents_OnRxCharEvent e)
        {
            // Only e.count is logged; no received data is read in this handler.
            logger.Debug($"AxVSPortAx1_OnRxChar {e.count}", LOG_GROUP);
        }




        #region IDisposable Support
        private bool disposedValue = false; // 要检测冗余调用

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes every Dispose call after the first do nothing.
            if (!disposedValue)
            {
                if (disposing && AxVSPortAx != null)
                {
                    // The driver port is deleted only while the control still reports it as
                    // created. The control itself is then disposed on the dispatcher thread.
                    if (AxVSPortAx.IsCreated)
                    {
                        AxVSPortAx.Delete();
                    }

                    System.Windows.Application.Current.Invoke(() =>
                    {
                        AxVSPortAx.Dispose();
                    });

                    AxVSPortAx = null;
                }


                disposedValue = true;
            }
        }

        // 添加此代码以正确实现可处置模式。
        void IDisposable.Dispose()
        {
            // 请勿更改此代码。将清理代码放入以上 Dispose(bool disposing) 中。
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
