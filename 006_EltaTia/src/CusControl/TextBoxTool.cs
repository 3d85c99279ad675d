using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace EltaTia.CusControl
{
    //TextBox 水印工具
    public static class TextBoxTool
    {
        #region DLL (Dynamic-link library) Declaration
        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern int SendMessage(IntPtr hWnd, int msg, int wParam,
            [MarshalAs(UnmanagedType.LPWStr)] string lParam);
        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <returns></returns>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern bool SendMessage(IntPtr hwnd, int msg, int wParam, StringBuilder lParam);
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, StringBuilder wParam, IntPtr lParam);
        /// <summary>
        /// 获取ComboBox信息
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="pcbi"></param>
        /// <returns></returns>
        [DllImport("user32.dll", EntryPoint = "GetComboBoxInfo")]
        private static extern bool GetComboBoxInfo(IntPtr hwnd, ref COMBOBOXINFO pcbi);
        #endregion
        #region ConstField Declaration
        /// <summary>
        /// 设置
        /// </summary>
        private const Int32 EM_SETCUEBANNER = 0x1501;
        /// <summary>
        /// 获取
        /// </summary>
        private const Int32 EM_GETCUEBANNER = 0x1502;
        #endregion

        /// <summary>
        /// Field order and sizes must match the native COMBOBOXINFO layout, because GetComboBoxInfo
        /// fills it by position.
        /// </summary>
        private struct COMBOBOXINFO
        {
            public Int32 cbSize; //结构体大小
            public RECT rcItem; // 区域
            public RECT rcButton; // 按钮
            /// <summary>
            /// Native state word, a 32-bit DWORD on every platform.
            /// </summary>
            public Int32 stateButton; // 按钮句柄
            public IntPtr hwndCombo; // 父句柄
            public IntPtr hwndItem; // 编辑框句柄 
            public IntPtr hwndList; // 下拉框句柄
        };
        private struct RECT
        {
            public Int32 left;
            public Int32 top;
            public Int32 right;
            public Int32 bottom;
        };

        /// <summary>
        /// 设置水印文本（TextBox）
        /// </summary>
        /// <param name="textBox">TextBox</param>
        /// <param name="watermark">水印文本</param>
        public static void SetWatermark(this TextBox textBox, String watermark)
        {
            // EM_SETCUEBANNER with wParam 0 hides the hint once the box gets focus; 1 would keep
            // it shown until text is typed.
            SendMessage(textBox.Handle, EM_SETCUEBANNER, 0, watermark);
        }
        /// <summary>
        /// 设置水印文本（ComboBox）
        /// </summary>
        /// <param name="textBox"></param>
        /// <param name="watermark"></param>
        public static void SetWatermark(this ComboBox textBox, String watermark)
        {
            // The cue banner is an edit-control message, so it has to reach the combo's inner edit
            // window, not the combo itself.
            COMBOBOXINFO mci = GetComboBoxInfo(textBox);
            IntPtr hWnd = mci.hwndItem;
            SendMessage(hWnd, EM_SETCUEBANNER, 0, watermark);
        }

        /// <summary>
        /// 清除水印文本（ComboBox）
        /// </summary>
        /// <param name="textBox"></param>
        public static void ClearWatermark(this ComboBox textBox)
        {
            // Sent to the combo's inner edit window, as SetWatermark does.
            SendMessage(GetComboBoxInfo(textBox).hwndItem, EM_SETCUEBANNER, 0, String.Empty);
        }

        /// <summary>
        /// 设置文本提示
        /// </summary>
        /// <param name="control"></param>
        /// <param name="text"></param>
        public static void SetCueText(Control control, string text)
        {
            // ComboBox needs the inner edit handle; every other control receives the message
            // directly.
            if (control is ComboBox)
            {
                COMBOBOXINFO mci = GetComboBoxInfo(control);
                IntPtr hWnd = mci.hwndItem;
                SendMessage(hWnd, EM_SETCUEBANNER, 0, text);
            }
            else
            {
                SendMessage(control.Handle, EM_SETCUEBANNER, 0, text);
            }
        }
        /// <summary>
        /// 获取ComboBox信息
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        private static COMBOBOXINFO GetComboBoxInfo(Control control)
        {
            COMBOBOXINFO mci = new COMBOBOXINFO();
            // Windows rejects the call unless cbSize holds the struct's byte size.
            mci.cbSize = Marshal.SizeOf(mci);//这里只是告诉程序我们的结构体在内存大小是多少
            try
            {
                GetComboBoxInfo(control.Handle, ref mci);
            }
            catch (EntryPointNotFoundException)
            {
                // Mono's user32 has no GetComboBoxInfo: there the combo box gets no cue banner.
            }
            return mci;
        }
        /// <summary>
        /// 获取文本提示
        /// </summary>
        /// <param name="control">控件</param>
        /// <returns></returns>
        public static string GetCueText(Control control)
        {
            // No capacity is given, so the buffer size depends on the StringBuilder default.
            StringBuilder sb = new StringBuilder();
            if (control is ComboBox)
            {
                COMBOBOXINFO mci = new COMBOBOXINFO();
                mci.cbSize = Marshal.SizeOf(mci);//这里只是告诉程序我们的结构体在内存大小是多少
                GetComboBoxInfo(control.Handle, ref mci);
                SendMessage(mci.hwndItem, EM_GETCUEBANNER, sb, (IntPtr)sb.Capacity);
            }
            else
            {
                SendMessage(control.Handle, EM_GETCUEBANNER, sb, (IntPtr)sb.Capacity);
            }
            return sb.ToString();
        }
    }
}
