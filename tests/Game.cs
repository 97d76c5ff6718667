using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The forms under test share one display connection, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Helpers for the tests: the build folder, a fresh game folder, a bounded program run, and
/// access to the forms' private controls.
/// </summary>
static class Game
{
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public static readonly string Bin = Path.Combine(Repo, "bin");
    public const string Client = "R2 - PriviVex.exe";

    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Runs a program of the build folder under Mono and returns its exit code. A program still
    /// running after the timeout (a message box waits for ever here) is killed, and -1 returned.
    /// </summary>
    public static int Run(string exe, string arguments, string directory, int seconds = 120, string dataHome = null)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + arguments) { WorkingDirectory = directory, UseShellExecute = false };
        return Wait(info, seconds, dataHome);
    }

    /// <summary>
    /// A dataHome given keeps the program's per-user files (the patcher's language and start-up
    /// log) in that folder.
    /// </summary>
    public static int Wait(ProcessStartInfo info, int seconds, string dataHome = null)
    {
        if (dataHome != null) info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using (var process = Process.Start(info))
        {
            if (process.WaitForExit(seconds * 1000)) return process.ExitCode;
            process.Kill();
            return -1;
        }
    }

    /// <summary>
    /// Runs the patch server stand-in's script with the arguments.
    /// </summary>
    public static void Server(string arguments)
    {
        var info = new ProcessStartInfo("bash", "\"" + Path.Combine(Repo, "stubs", "patch-server.sh") + "\" " + arguments) { UseShellExecute = false };
        Assert.Equal(0, Wait(info, 60));
    }

    /// <summary>
    /// Ends every process that runs from the folder: the programs under Mono and the client.
    /// </summary>
    public static void KillIn(string folder)
    {
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                string line = File.ReadAllText("/proc/" + process.Id + "/cmdline").Replace('\0', ' ');
                if (line.Contains(folder)) process.Kill();
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Runs the message loop, as the program's own would, until done holds or the time is up.
    /// </summary>
    public static bool Pump(Func<bool> done, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
        return done();
    }

    /// <summary>
    /// A started program writes its file a moment later: waits up to 20 seconds for it.
    /// </summary>
    public static string WaitForText(string path)
    {
        for (int i = 0; i < 200 && !File.Exists(path); i++) System.Threading.Thread.Sleep(100);
        System.Threading.Thread.Sleep(100);
        return File.ReadAllText(path);
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
    }

    public static Button FindButton(Control root, string text)
    {
        foreach (Control child in root.Controls)
        {
            if (child is Button && child.Text == text) return (Button)child;
            var found = FindButton(child, text);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Closes every message box that opens while action runs and returns their texts, so that a
    /// test sees what a player would be shown.
    /// </summary>
    public static string[] AnswerBoxes(Action action, Form except)
    {
        var texts = new System.Collections.Generic.List<string>();
        using (var timer = new Timer { Interval = 200 })
        {
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != except).ToArray())
                {
                    // Mono draws the message itself, so it is read from the box's own fields.
                    texts.Add(string.Join(" ", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Select(f => f.GetValue(box)).OfType<string>()));
                    box.Close();
                }
            };
            timer.Start();
            action();
        }
        return texts.ToArray();
    }
}
