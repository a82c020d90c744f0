/*
 * Sets up logging, turns on visual styles, then runs the main window's message loop until that
 * window closes.
 */
using System;
using System.Windows.Forms;
using DeviceTesterTool.Helpers;

namespace DeviceTesterTool
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Logger.Setup();
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
