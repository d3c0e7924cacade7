/*
 * Asks the user for a folder with the standard Windows folder dialog, owned by the given window.
 */
using System.Windows;
using System.Windows.Interop;

namespace VELNENEX.ProfileBackup;

public static class FolderPicker
{
    /// <summary>The chosen folder's path, or null when the dialog is cancelled.</summary>
    public static string Pick(Window owner, string title)
    {
        var handle = new System.Windows.Forms.NativeWindow();
        handle.AssignHandle(new WindowInteropHelper(owner).Handle);
        try
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = title })
                return dialog.ShowDialog(handle) == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
        }
        finally { handle.ReleaseHandle(); }
    }
}
