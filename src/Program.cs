/*
 * Starts the firmware upgrade form as the application's only window, after hooking handlers for
 * unhandled exceptions.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace RotatorFWUpdate
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(AllUnhandledException);
            // Exceptions thrown by UI-thread event handlers go here and are shown in a message
            // box.
            Application.ThreadException += new ThreadExceptionEventHandler(AllThreadException);
            Thread.GetDomain().UnhandledException += new UnhandledExceptionEventHandler(AllUnhandledException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Firmware_Upgrade_Assistant());
        }

        static void AllThreadException(object sender, ThreadExceptionEventArgs e)
        {
            MessageBox.Show("An unexpected error occurred. " + e.Exception.Message, "Error");
        }
        static void AllUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }
    }
}
