/*
 * Runs MainForm on a single-threaded apartment Windows Forms message loop.
 */
using System;
using System.Windows.Forms;

namespace RecFlare
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
