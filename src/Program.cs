/*
 * Entry point: creates the WPF Application on an STA thread and runs the deployment dialog as its
 * main window until the dialog closes.
 */
using System;
using System.Windows;

namespace ForguncyFileTransferTool
{
    class Program
    {
        protected Program()
        {
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application app = new Application();

            DeploySettingDialog dialog = new DeploySettingDialog();
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            app.Run(dialog);
        }
    }
}
