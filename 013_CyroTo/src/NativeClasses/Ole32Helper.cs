using System;
using System.Runtime.InteropServices;

namespace CyroTo.NativeClasses
{
    /// <summary>
    /// COM start-up of the calling thread (ole32).
    /// </summary>
    public static class Ole32Helper
    {
        [DllImport("ole32.dll")]
        public static extern int CoInitialize(IntPtr pvReserved);

        [DllImport("ole32.dll")]
        public static extern void CoUninitialize();
    }
}
