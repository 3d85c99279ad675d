using System;
using System.Windows.Forms;
using EltaTia.Utils;

namespace EltaTia.CusControl
{
    /// <summary>
    /// A grid whose paint errors are logged instead of escaping the paint handler.
    /// </summary>
    class DataGridViewForWs : DataGridView
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                base.OnPaint(e);
            }
            catch (Exception ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "DataGridViewForWs----", ex));
                // Asks for another paint after a failed one; if the error repeats every time, the
                // control keeps repainting and logging.
                Invalidate();
            }
        }
    }
}
