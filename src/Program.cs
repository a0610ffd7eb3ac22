/*
 * Starts the tray application. It hooks logging for unhandled exceptions before anything else
 * runs, and pins the working directory so relative files such as the log and icon resolve beside
 * the executable. It then creates the TrafficChecker and runs a message loop with no main form.
 * The loop ends only through Application.Exit, after which the exit handler disposes the checker.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace SybeRo
{
    static class Program
    {
        private static TrafficChecker _trafficChecker;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // работа с исключениями
            Application.ThreadException += Application_ThreadException;
            // With CatchException, exceptions thrown in UI event handlers, such as the tray menu,
            // go to Application_ThreadException and are logged instead of ending the loop.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // рабочий каталог приложения точно совпадает с расположением файла (без конечного слеша)
            Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            Application.EnableVisualStyles();
            // Must run before any window is created, which is why it precedes the TrafficChecker
            // that builds the tray icon and dialogs.
            Application.SetCompatibleTextRenderingDefault(false);

            _trafficChecker = new TrafficChecker();
            _trafficChecker.Initialize();

            Application.ApplicationExit += Application_ApplicationExit;
            Application.Run();
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Logger.WriteError(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.WriteError(e.ExceptionObject.ToString());
        }

        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
            if (_trafficChecker != null)
            {
                _trafficChecker.Dispose();
                _trafficChecker = null;
            }

            Application.ApplicationExit -= Application_ApplicationExit;
            Application.ThreadException -= Application_ThreadException;
        }
    }
}
