/*
 * Entry point: applies the generated WinForms configuration, then runs MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace SollaTra.WindowsWebView2
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }
}
