/*
 * Runs the main window until it closes, on an STA thread as its OpenFileDialog requires.
 */
using System;
using System.Windows.Forms;

namespace Eltelix.Azure.StorageExplorerUI
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
