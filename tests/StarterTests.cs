using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Patcher;
using Patcher.Source_files;
using Xunit;

/// <summary>
/// Starting the game and the graphics tool from a patcher whose check has ended, in the game
/// folder of this assembly (Globals.BaseDirectory), with the client stand-in and config.exe there.
/// </summary>
public class StarterTests
{
    static readonly string Client = Path.Combine(Globals.BaseDirectory, Game.Client);
    static readonly string Config = Path.Combine(Globals.BaseDirectory, Globals.ConfigName);

    static StarterTests()
    {
        Game.Server("start");
        Environment.SetEnvironmentVariable("CLIENT_SECONDS", "20");
    }

    static pForm Checked()
    {
        PatchTests.Publish(new Dictionary<string, byte[]>());
        var form = PatchTests.StartPatcher();
        Assert.True(PatchTests.Ends(form, "CHECKCOMPLETE"));
        return form;
    }

    static void EndClients() { foreach (var client in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Game.Client))) client.Kill(); }

    /// <summary>Runs the action with the file moved away, and puts it back.</summary>
    static string[] Without(string path, Action action, pForm form)
    {
        File.Move(path, path + ".away");
        try { return Game.AnswerBoxes(action, form); }
        finally { File.Move(path + ".away", path); }
    }

    [Fact]
    public void StartRunsTheClientInTheGameFolderAndClosesThePatcher()
    {
        string record = Path.Combine(Globals.BaseDirectory, "client-started.txt");
        File.Delete(record);
        try
        {
            using (var form = Checked())
            {
                var boxes = Without(Client, () => form.Activate("start"), form);
                Assert.StartsWith(Texts.GetText("MISSINGBINARY", Globals.BinaryName), boxes.Single());
                Assert.False(form.IsDisposed);

                form.Activate("start");
                Assert.Equal(Globals.BaseDirectory.TrimEnd('/') + " " + Globals.GameArguments, Game.WaitForText(record).Trim());
                Assert.True(form.IsDisposed);
            }
        }
        finally { EndClients(); }
    }

    [Fact]
    public void ClientThatCannotRunShowsTheStartError()
    {
        using (var form = Checked())
        {
            Game.Wait(new ProcessStartInfo("chmod", "-x \"" + Client + "\"") { UseShellExecute = false }, 10);
            try
            {
                var boxes = Game.AnswerBoxes(() => form.Activate("start"), form);
                Assert.StartsWith(Texts.GetText("CANNOTSTART", "").Trim(), boxes.Single());
                Assert.False(form.IsDisposed);
            }
            finally { Game.Wait(new ProcessStartInfo("chmod", "+x \"" + Client + "\"") { UseShellExecute = false }, 10); }
        }
    }

    [Fact]
    public void GraphicsSettingsOpenTheToolAndThePatcherStays()
    {
        using (var form = Checked())
        {
            form.Activate("settings");
            var boxes = Without(Config, () => form.Activate("config"), form);
            Assert.StartsWith(Texts.GetText("MISSINGCONFIG", Globals.ConfigName), boxes.Single());

            form.Activate("config");
            Func<Process> tool = () => Process.GetProcesses().FirstOrDefault(p =>
            {
                try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace('\0', ' ').Trim().EndsWith(Config); }
                catch (Exception) { return false; }
            });
            Assert.True(Game.Pump(() => tool() != null, 20));
            tool().Kill();
            Assert.False(form.IsDisposed);
        }
    }

    [Fact]
    public void RunningGameSkipsPatchingAndOffersStart()
    {
        PatchTests.Publish(new Dictionary<string, byte[]>());
        File.WriteAllText(PatchTests.Log, "");
        using (Process.Start(new ProcessStartInfo(Client) { UseShellExecute = false, WorkingDirectory = Game.NewFolder() }))
        {
            try
            {
                System.Threading.Thread.Sleep(500);
                using (var form = PatchTests.StartPatcher())
                {
                    Assert.True(PatchTests.Ends(form, "GAME_RUNNING", 10));
                    Assert.True(form.View.EnabledAction("start"));
                    Game.Pump(() => false, 2);
                    Assert.DoesNotContain(Globals.PatchlistName, File.ReadAllText(PatchTests.Log));
                }
            }
            finally { EndClients(); }
        }
    }
}
