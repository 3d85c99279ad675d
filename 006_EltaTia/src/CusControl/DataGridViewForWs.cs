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
        private bool paintRetried;

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                base.OnPaint(e);
                paintRetried = false;
            }
            catch (Exception ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "DataGridViewForWs----", ex));
                // Asks for one more paint after a failed one; if that paint fails too, no further
                // repaint is requested until a paint succeeds.
                if (!paintRetried)
                {
                    paintRetried = true;
                    Invalidate();
                }
            }
        }
    }
}
