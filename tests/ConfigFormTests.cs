/*
 * Drives the graphics tool's form through its controls, found by field name or button text, and
 * checks both the texts it shows and the files it writes. Every test builds a fresh game folder
 * through Folder, so one test's saves cannot reach another. Saving is checked for merging with
 * unknown keys and for the backup zip. The last test copies a client executable into the folder,
 * sets an environment variable and kills leftover client processes in its finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Drives the graphics tool's own form in this process, on a game folder made for each test,
/// with the display stand-in of the build folder.
/// </summary>
public class ConfigFormTests
{
    /// <summary>
    /// Seeds the cfg, ini, loca.cfg and syserr.txt; the unknown keys and sections are there to show
    /// that saving keeps them.
    /// </summary>
    static string Folder()
    {
        string folder = Game.NewFolder();
        // Written in code page 1250 like the client's cfg; WINDOWED uses a space while the other
        // keys use a tab, so both separators are read.
        File.WriteAllText(Path.Combine(folder, "metin2.cfg"), "WIDTH\t1280\r\nHEIGHT\t720\r\nWINDOWED 1\r\nMY_UNKNOWN hello\r\n", Encoding.GetEncoding(1250));
        // Mystery and the whole Future section are not set by the tool, so they must survive a
        // save.
        File.WriteAllText(Path.Combine(folder, "r2_graphics.ini"), "[Display]\r\nMystery=7\r\n[Future]\r\nX=1\r\n");
        File.WriteAllText(Path.Combine(folder, "loca.cfg"), "1252 en\r\n");
        // The single measurement line the form should show when it opens.
        File.WriteAllText(Path.Combine(folder, "syserr.txt"), "R2_PERF elapsed 10s :: 61 fps\r\n");
        return folder;
    }

    /// <summary>
    /// The window is shown, as a player sees it, so that its buttons take clicks.
    /// </summary>
    static R2Config Open(string folder)
    {
        var form = new R2Config(folder);
        form.Show();
        return form;
    }

    [Fact]
    public void OpensOnTheGameFolder()
    {
        using (var form = Open(Folder()))
        {
            // Size comes from WIDTH and HEIGHT in the cfg, shown with the × sign.
            Assert.Equal("1280 × 720", Game.Field<ComboBox>(form, "resolution").Text);
            // The "1252 en" line in loca.cfg is expected to select English.
            Assert.Equal("English", Game.Field<ComboBox>(form, "language").Text);
            Assert.Contains(@"\\.\DISPLAY1", Game.Field<ComboBox>(form, "monitor").Text);
            Assert.Contains("61 fps", Game.Field<Label>(form, "performance").Text);
            // The host panel is expected to hold exactly three controls.
            Assert.Equal(3, Game.Field<Panel>(form, "host").Controls.Count);
        }
    }

    [Fact]
    public void DisplayChoicesFilterTheModesAndFollowTheSummary()
    {
        using (var form = Open(Folder()))
        {
            // Mode 2 with aspect 1 narrows the resolutions to three sizes, largest first.
            Game.Field<ComboBox>(form, "mode").SelectedIndex = 2;
            Game.Field<ComboBox>(form, "aspect").SelectedIndex = 1;
            var resolution = Game.Field<ComboBox>(form, "resolution");
            Assert.Equal(new[] { "1920 × 1080", "1600 × 900", "1280 × 720" }, resolution.Items.Cast<string>().ToArray());
            resolution.SelectedItem = "1920 × 1080";
            // The refresh list follows the chosen resolution.
            Assert.Equal(new[] { "60", "144" }, Game.Field<ComboBox>(form, "refresh").Items.Cast<string>().ToArray());
            Game.Field<ComboBox>(form, "refresh").SelectedItem = "144";
            Assert.Contains("1920 × 1080 · 144 Hz", Game.Field<Label>(form, "summary").Text);
        }
    }

    [Fact]
    public void GraphicsButtonsSetNeutralGammaAndNaturalTones()
    {
        using (var form = Open(Folder()))
        {
            var world = Game.Field<NumericUpDown>(form, "worldGamma");
            var ui = Game.Field<NumericUpDown>(form, "uiGamma");
            // Both gammas start away from neutral, so each button's effect shows and the world
            // button is seen to leave the other value alone.
            world.Value = .6M; ui.Value = .7M;
            // The tab is opened by its button before its buttons are clicked.
            Game.FindButton(form, "02  Grafika").PerformClick();
            Game.FindButton(form, "Játékvilág: semleges 1,00").PerformClick();
            Assert.Equal(1.00M, world.Value);
            Assert.Equal(.7M, ui.Value);
            Game.FindButton(form, "Ablakok: semleges 1,00").PerformClick();
            Assert.Equal(1.00M, ui.Value);
            Game.Field<ComboBox>(form, "aniso").SelectedItem = "2";
            // The tone preset overrides the anisotropy of 2 with 16 and sets sharpness to 0.8.
            Game.FindButton(form, "Természetes tónusok").PerformClick();
            Assert.Equal("16", Game.Field<ComboBox>(form, "aniso").Text);
            Assert.Equal(.8M, Game.Field<NumericUpDown>(form, "sharpness").Value);
        }
    }

    [Fact]
    public void MeasurementRefreshReadsTheLatestClientLine()
    {
        string folder = Folder();
        using (var form = Open(folder))
        {
            // Appended after the form opened, so only the refresh button can bring these lines in.
            File.AppendAllText(Path.Combine(folder, "syserr.txt"), "R2_PERF elapsed 20s :: 144 fps\r\nR2_RENDER_CPU 3 ms\r\n");
            Game.FindButton(form, "03  Nyelv / mérés").PerformClick();
            Game.FindButton(form, "Mérés frissítése").PerformClick();
            var text = Game.Field<Label>(form, "performance").Text;
            Assert.Contains("144 fps", text);
            Assert.Contains("R2_RENDER_CPU 3 ms", text);
            // Only the latest fps line is shown, with the CPU line beside it; the older 61 fps
            // reading is gone.
            Assert.DoesNotContain("61 fps", text);
        }
    }

    [Fact]
    public void InterfaceLanguageRetextsTheWindow()
    {
        using (var form = Open(Folder()))
        {
            // Index 1 switches to English and index 0 back, and both the save button and the mode
            // items change text.
            Game.Field<ComboBox>(form, "interfaceLanguage").SelectedIndex = 1;
            Assert.Equal("Save settings", Game.Field<Button>(form, "save").Text);
            Assert.Equal("Windowed – selected size", Game.Field<ComboBox>(form, "mode").Items[0]);
            Game.Field<ComboBox>(form, "interfaceLanguage").SelectedIndex = 0;
            Assert.Equal("Beállítások mentése", Game.Field<Button>(form, "save").Text);
        }
    }

    [Fact]
    public void SaveMergesTheFilesAndBacksThePreviousOnesUp()
    {
        string folder = Folder();
        using (var form = Open(folder))
        {
            Game.Field<ComboBox>(form, "mode").SelectedIndex = 2;
            Game.Field<ComboBox>(form, "resolution").SelectedItem = "1600 × 900";
            Game.Field<ComboBox>(form, "refresh").SelectedItem = "144";
            Game.Field<ComboBox>(form, "language").SelectedIndex = 3;
            // Collects the texts of the message boxes shown during the save click.
            var boxes = Game.AnswerBoxes(() => Game.Field<Button>(form, "save").PerformClick(), form);
            Assert.Contains(boxes, text => text.Contains("Mentve"));
        }
        // Read after the form is disposed; changed keys are written with a tab and the unknown
        // line is kept.
        string cfg = File.ReadAllText(Path.Combine(folder, "metin2.cfg"), Encoding.GetEncoding(1250));
        Assert.Contains("WIDTH\t1600", cfg);
        Assert.Contains("FREQUENCY\t144", cfg);
        Assert.Contains("MY_UNKNOWN hello", cfg);
        string ini = File.ReadAllText(Path.Combine(folder, "r2_graphics.ini"));
        Assert.Contains("Mystery=7", ini);
        // The Future section stays whole, with X=1 right after its header.
        Assert.Contains("[Future]\r\nX=1", ini);
        Assert.Contains("RefreshRate=144", ini);
        // Language index 3 is expected to write "1250 ro" into loca.cfg.
        Assert.Equal("1250 ro", File.ReadAllText(Path.Combine(folder, "loca.cfg")).Trim());
        // The backup zip holds the cfg as it was before the save, still at width 1280.
        using (var zip = ZipFile.OpenRead(Path.Combine(folder, "settings-backup.zip")))
        using (var reader = new StreamReader(zip.GetEntry("metin2.cfg").Open()))
            Assert.Contains("WIDTH\t1280", reader.ReadToEnd());
    }

    [Fact]
    public void SaveAndLaunchStartsTheClientAndSaveIsRefusedWhileItRuns()
    {
        string folder = Folder();
        File.Copy(Path.Combine(Game.Bin, Game.Client), Path.Combine(folder, Game.Client));
        // Set before launch so that a client started from this process inherits it.
        Environment.SetEnvironmentVariable("CLIENT_SECONDS", "15");
        try
        {
            using (var form = Open(folder))
            {
                Game.Field<Button>(form, "launch").PerformClick();
                // Launching is expected to close or hide the form.
                Assert.True(form.IsDisposed || !form.Visible);
            }
            // The client writes its folder into client-started.txt, which proves it started in the
            // game folder.
            Assert.Equal(folder, Game.WaitForText(Path.Combine(folder, "client-started.txt")).Trim());
            using (var form = Open(folder))
            {
                // The cfg bytes are kept to prove that the refused save writes nothing.
                byte[] before = File.ReadAllBytes(Path.Combine(folder, "metin2.cfg"));
                var boxes = Game.AnswerBoxes(() => Game.Field<Button>(form, "save").PerformClick(), form);
                Assert.Contains(boxes, text => text.Contains("zárd be"));
                Assert.Equal(before, File.ReadAllBytes(Path.Combine(folder, "metin2.cfg")));
            }
        }
        finally
        {
            // Runs even when an assertion fails, so no client keeps running into later tests.
            foreach (var client in Process.GetProcessesByName("R2 - PriviVex")) client.Kill();
        }
    }
}
