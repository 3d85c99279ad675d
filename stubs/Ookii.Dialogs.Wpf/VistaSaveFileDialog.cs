// Stands in for Ookii.Dialogs.Wpf.VistaSaveFileDialog (Filter, DefaultExt, FileName, ShowDialog(Window)): shows WPF's
// own save file dialog.
using System.Windows;

namespace Ookii.Dialogs.Wpf
{
    public class VistaSaveFileDialog
    {
        public string Filter { get; set; }

        public string DefaultExt { get; set; }

        public string FileName { get; set; }

        public bool? ShowDialog(Window owner)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = Filter, DefaultExt = DefaultExt, FileName = FileName ?? string.Empty };
            var result = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            if (result == true)
                FileName = dialog.FileName;
            return result;
        }
    }
}
