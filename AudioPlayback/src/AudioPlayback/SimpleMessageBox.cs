/*
 * Shows a plain WPF message box, owned by the given window when one is passed.
 */
using System;
using System.Windows;

namespace AudioPlayback
{
    public static class SimpleMessageBox
    {
        public static void ShowMessage(Window owner, string message)
        {
            if (owner != null)
                MessageBox.Show(owner, message);
            else
                MessageBox.Show(message);
        }
    }
}
