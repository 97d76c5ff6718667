/*
 * Runs startup for the patcher process: it installs global exception handlers and prepares the
 * process environment, then picks one of three paths from the command-line arguments. Those paths
 * are applying a self-update, running self-tests, or opening the main window, optionally in
 * preview mode and with a forced language. Any exception during startup, and any unhandled
 * exception later on, goes to ShowStartupError. That method writes a log file under local
 * application data and shows a message box naming the log.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Patcher.Source_files;

namespace Patcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // This mode must be set before any window is created, so that UI-thread exceptions
            // reach Application_ThreadException.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                // Relative paths then resolve against the executable's folder, whatever folder the
                // process was launched from.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Apply a previously downloaded self-update and exit.
                if (args.Length == 3 && args[0] == "--r2-apply-self-update")
                {
                    // The result of ApplyJob becomes the process exit code, and no window is ever
                    // created in this mode.
                    Environment.ExitCode = SelfUpdater.ApplyJob(args[1], args[2]);
                    return;
                }

                bool preview = Array.Exists(args, value => value == "--preview");
                if (Array.Exists(args, value => value == "--self-test"))
                {
                    Environment.ExitCode = PatcherSelfTests.Run();
                    return;
                }
                // If both language flags are passed, Hungarian is applied last and wins.
                if (Array.Exists(args, value => value == "--lang=en"))
                    Texts.SetLanguage(PatcherLanguage.English);
                if (Array.Exists(args, value => value == "--lang=hu"))
                    Texts.SetLanguage(PatcherLanguage.Hungarian);

                Application.Run(new pForm(preview));
            }
            catch (Exception exception)
            {
                ShowStartupError(exception);
            }
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ShowStartupError(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so other objects are wrapped using their
            // string form.
            ShowStartupError(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
        }

        private static void ShowStartupError(Exception exception)
        {
            string message = BuildExceptionMessage(exception);
            // The log is written before the box is shown, so its path can be included in the
            // message.
            string logPath = WriteStartupLog(message);
            try
            {
                MessageBox.Show(
                    "A patcher indítása közben hiba történt.\n\n" + message + "\n\nHibanapló: " + logPath,
                    "PriviVex Patcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
        }

        private static string BuildExceptionMessage(Exception exception)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            Exception current = exception;
            // At most eight exceptions in the InnerException chain are read, each as one "Type:
            // Message" line; an IOException wrapping an UnauthorizedAccessException yields two
            // lines.
            for (int depth = 0; current != null && depth < 8; ++depth, current = current.InnerException)
            {
                if (depth > 0)
                    builder.AppendLine();
                builder.Append(current.GetType().FullName);
                builder.Append(": ");
                builder.Append(current.Message);
            }
            return builder.ToString();
        }

        private static string WriteStartupLog(string message)
        {
            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriviVex", "Patcher");
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, "patcher_startup_error.txt");
                // The file is overwritten each time, so it holds only the latest error, prefixed
                // with a local timestamp.
                File.WriteAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + message);
                return path;
            }
            catch
            {
                // This text takes the place of the path in the message box when the log could not
                // be written.
                return "(a hibanapló nem volt menthető)";
            }
        }
    }
}
