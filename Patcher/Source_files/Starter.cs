using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Patcher.Source_files
{
    /// <summary>
    /// Starts the game client and the graphics configuration tool from the game folder.
    /// </summary>
    static class Starter
    {
        /// <summary>
        /// Once the client has started the patcher closes, as the graphics tool does after its own
        /// launch.
        /// </summary>
        public static void Start()
        {
            if (Launch(Globals.BinaryName, Globals.GameArguments, "MISSINGBINARY"))
                Application.Exit();
        }

        /// <summary>
        /// The patcher stays open beside the graphics tool.
        /// </summary>
        public static void Config()
        {
            Launch(Globals.ConfigName, "", "MISSINGCONFIG");
        }

        private static bool Launch(string name, string arguments, string missingKey)
        {
            string path = Path.Combine(Globals.BaseDirectory, name);
            if (!File.Exists(path))
            {
                MessageBox.Show(Texts.GetText(missingKey, name), "R2 Patcher");
                return false;
            }
            try
            {
                using (Process.Start(new ProcessStartInfo(path, arguments) { WorkingDirectory = Globals.BaseDirectory, UseShellExecute = false })) { }
                return true;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 740)
            {
                // Error 740: the client asks for elevation, which a process started without the
                // shell cannot get.
                MessageBox.Show(Texts.GetText("R2ADMINHINT"), "R2 Patcher");
            }
            catch (Exception ex)
            {
                MessageBox.Show(Texts.GetText("CANNOTSTART", ex.Message), "R2 Patcher");
            }
            return false;
        }
    }
}
