using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Patcher;
using Patcher.Controls;
using Patcher.Source_files;
using Xunit;

/// <summary>
/// The patcher's window, run as the program runs it: in its own process, or as the form that
/// Program.Main hands to Application.Run.
/// </summary>
public class PatcherWindowTests
{
    static readonly MethodInfo MouseDown = typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly MethodInfo MouseMove = typeof(Control).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly MethodInfo MouseUp = typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>The patcher runs from a copy of the build folder, its game folder.</summary>
    static string GameFolder()
    {
        string folder = Game.NewFolder();
        File.Copy(Path.Combine(Game.Bin, "Patcher.exe"), Path.Combine(folder, "Patcher.exe"));
        return folder;
    }

    [Fact]
    public void SelfTestPassesAndRendersEveryPage()
    {
        string folder = GameFolder();
        Assert.Equal(0, Game.Run(Path.Combine(folder, "Patcher.exe"), "--self-test", folder, 120, Game.NewFolder()));
        string report = File.ReadAllText(Path.Combine(folder, "SelfTest", "SELF_TEST_RESULT.txt"));
        Assert.Contains("Failures: 0", report);
        Assert.DoesNotContain("FAIL ", report);
        Assert.Equal(6, Directory.GetFiles(Path.Combine(folder, "SelfTest"), "native_*.png").Length);
    }

    [Fact]
    public void StartUpFailureIsLogged()
    {
        string folder = GameFolder(), data = Game.NewFolder();
        var info = new System.Diagnostics.ProcessStartInfo("mono", "Patcher.exe --preview") { WorkingDirectory = folder, UseShellExecute = false };
        // Without a display the window cannot open.
        info.EnvironmentVariables.Remove("DISPLAY");
        Game.Wait(info, 60, data);
        Assert.Contains("Could not open display", File.ReadAllText(Path.Combine(data, "PriviVex", "Patcher", "patcher_startup_error.txt")));
    }

    [Fact]
    public void LanguageFlagsAreKeptForTheNextStart()
    {
        string folder = GameFolder(), data = Game.NewFolder();
        string saved = Path.Combine(data, "PriviVex", "Patcher", "language.txt");
        foreach (var language in new[] { "en", "hu" })
        {
            // The preview window stays open; the language is saved as soon as it starts.
            Game.Run(Path.Combine(folder, "Patcher.exe"), "--preview --lang=" + language, folder, 5, data);
            Assert.Equal(language, File.ReadAllText(saved));
        }
    }

    [Fact]
    public void OpensOnTheHomePageInTheSavedLanguage()
    {
        Texts.SetLanguage(PatcherLanguage.English);
        Texts.SetTemporaryLanguage(PatcherLanguage.Hungarian);
        Texts.LoadLanguagePreference();
        using (var form = new pForm(true))
        {
            form.Show();
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Assert.Equal("home", form.View.Page);
            Assert.Equal("Connecting to the server...", form.Status.Text);
            Assert.Equal("START GAME", form.View.Theme.T("start"));
            // The flags switch every text, and the choice is saved.
            form.Activate("hu");
            Assert.Equal("JÁTÉK INDÍTÁSA", form.View.Theme.T("start"));
            Assert.Equal(PatcherLanguage.Hungarian, Texts.CurrentLanguage);
        }
    }

    [Fact]
    public void PreviewActsOnlyOnNavigationLanguageWindowAndPause()
    {
        using (var form = new pForm(true))
        {
            form.Show();
            form.Activate("pause");
            Assert.True(form.Paused);
            form.Activate("pause");
            Assert.False(form.Paused);
            form.Activate("start");
            Assert.Equal(form.View.Theme.T("preview_action"), form.Status.Text);
            // No network step runs behind the preview.
            Game.Pump(() => false, 1);
            Assert.Equal(form.View.Theme.T("preview_action"), form.Status.Text);
        }
    }

    [Fact]
    public void PagesDragMinimiseAndClose()
    {
        using (var form = new pForm(true))
        {
            form.Show();
            form.Activate("settings");
            Assert.Equal("settings", form.View.Page);
            Assert.Contains("config", form.View.Actions());
            Assert.False(form.View.EnabledAction("start"));
            form.Activate("settings");
            Assert.Equal("home", form.View.Page);
            form.Activate("support");
            Assert.Equal("support", form.View.Page);
            form.Activate("support_back");
            Assert.Equal("home", form.View.Page);

            // A press on no action drags the window with the cursor.
            Point start = form.Location;
            Cursor.Position = new Point(form.Left + 5, form.Bottom - 5);
            MouseDown.Invoke(form.View, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, form.View.Height - 5, 0) });
            Cursor.Position = new Point(form.Left + 45, form.Bottom + 25);
            Game.Pump(() => Cursor.Position.X == start.X + 45, 5);
            MouseMove.Invoke(form.View, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 45, form.View.Height + 25, 0) });
            MouseUp.Invoke(form.View, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 45, form.View.Height + 25, 0) });
            Assert.Equal(new Point(start.X + 40, start.Y + 30), form.Location);

            // A click released on an action activates it. (Xvfb has no window manager, so the
            // minimise action cannot be seen to iconify the window here.)
            Rectangle support = form.View.Theme.R("support");
            var at = new MouseEventArgs(MouseButtons.Left, 1, (support.X + 5) * form.View.Width / HarborTheme.DesignWidth, (support.Y + 5) * form.View.Height / HarborTheme.DesignHeight, 0);
            MouseDown.Invoke(form.View, new object[] { at });
            MouseUp.Invoke(form.View, new object[] { at });
            Assert.Equal("support", form.View.Page);
            Assert.Equal(new Point(start.X + 40, start.Y + 30), form.Location);

            form.Activate("close");
            Assert.True(form.IsDisposed || !form.Visible);
        }
    }

    [Fact]
    public void LinksWithoutAnOpenerShowTheLinkError()
    {
        // Outside preview the links go to the shell, which has no opener for them here.
        using (var form = new pForm(false))
        {
            var boxes = Game.AnswerBoxes(() => form.Activate("news"), form);
            Assert.Contains(boxes, text => text.Contains(Texts.GetText("URLERROR", "").Trim()));
        }
    }
}
