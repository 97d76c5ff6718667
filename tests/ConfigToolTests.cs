/*
 * Tests the configuration tool. The first three tests run config.exe from the build folder under
 * Mono, each writing into a fresh temporary folder, and expect an exit code of 0 and the files the
 * tool writes. The rest call Store directly and compare exact text or files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

public class ConfigToolTests
{
    [Fact]
    public void SelfTestPassesAndListsTheMonitor()
    {
        string output = Game.NewFolder();
        // Paths are quoted so that one containing spaces stays a single argument. A tool still
        // running at the timeout gives -1 and fails this check.
        Assert.Equal(0, Game.Run("config.exe", "--self-test \"" + output + "\"", Game.Bin));
        string result = File.ReadAllText(Path.Combine(output, "config-self-test.txt"));
        Assert.StartsWith("PASS", result);
        Assert.Contains("current=1920x1080@60", result);
    }

    [Fact]
    public void UiSelfTestPasses()
    {
        string output = Game.NewFolder();
        Assert.Equal(0, Game.Run("config.exe", "--ui-self-test \"" + output + "\"", Game.Bin));
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(output, "config-ui-test.txt")));
    }

    [Fact]
    public void SnapshotWritesOnePictureAPage()
    {
        string output = Game.NewFolder();
        // Given page.png, the later pages are written beside it as page-1.png and page-2.png.
        Assert.Equal(0, Game.Run("config.exe", "--snapshot \"" + output + "\" \"" + Path.Combine(output, "page.png") + "\"", Game.Bin));
        foreach (var name in new[] { "page.png", "page-1.png", "page-2.png" })
            Assert.True(File.Exists(Path.Combine(output, name)), name);
    }

    [Fact]
    public void MergeKeepsUnrelatedLinesAndWritesEachChangedKeyOnce()
    {
        // Keys match regardless of case but keep the casing in the text. "a" rewrites the first A
        // line with a tab, and the later "A 3" line is dropped. Other lines stay as they were, and
        // NEW, which the text lacks, is appended last.
        string merged = Store.Merge("A 1\r\nKEEP x y\r\nB\t2\r\nA 3\r\n", new Dictionary<string, string> { { "a", "9" }, { "NEW", "5" } });
        Assert.Equal("A\t9\r\nKEEP x y\r\nB\t2\r\nNEW\t5\r\n", merged);
    }

    [Fact]
    public void MergeIniSetsKeysInTheirOwnSection()
    {
        // Section and key names match regardless of case. Added is placed at the end of [Two], and
        // the missing [Three] is appended with no blank line before it.
        string merged = Store.MergeIni("[One]\r\nKey=1\r\n\r\n[Two]\r\nKey=2\r\nOther=x\r\n", new Dictionary<string, Dictionary<string, string>>
        {
            { "two", new Dictionary<string, string> { { "KEY", "20" }, { "Added", "y" } } },
            { "Three", new Dictionary<string, string> { { "Z", "3" } } },
        });
        Assert.Equal("[One]\r\nKey=1\r\n\r\n[Two]\r\nKey=20\r\nOther=x\r\nAdded=y\r\n[Three]\r\nZ=3\r\n", merged);
    }

    [Fact]
    public void ReadTakesCfgAndIniLinesFlatByKey()
    {
        string folder = Game.NewFolder();
        File.WriteAllText(Path.Combine(folder, "a.cfg"), "WIDTH\t800\r\nNAME Árvíztűrő tükör\r\n", Store.Legacy);
        File.WriteAllText(Path.Combine(folder, "a.ini"), "[Display]\r\nWidth = 1024\r\n; note\r\n");
        var cfg = Store.Read(Path.Combine(folder, "a.cfg"), false);
        var ini = Store.Read(Path.Combine(folder, "a.ini"), true);
        // Lookups ignore case. A value that is not a number, such as NAME's, gives the default
        // instead.
        Assert.Equal(800, Store.Int(cfg, "width", 0));
        Assert.Equal("Árvíztűrő tükör", Store.Value(cfg, "NAME", ""));
        Assert.Equal(1024, Store.Int(ini, "Width", 0));
        Assert.Equal(7, Store.Int(cfg, "NAME", 7));
        Assert.Empty(Store.Read(Path.Combine(folder, "missing.cfg"), false));
    }

    [Fact]
    public void FailedTransactionPutsBackWhatItHadWritten()
    {
        string folder = Game.NewFolder();
        File.WriteAllText(Path.Combine(folder, "a.cfg"), "old");
        Assert.ThrowsAny<IOException>(() => Store.Transaction(folder, new Dictionary<string, byte[]>
        {
            { "a.cfg", Encoding.ASCII.GetBytes("new") },
            { "b.ini", Encoding.ASCII.GetBytes("new") },
            { Path.Combine("missing", "c.cfg"), Encoding.ASCII.GetBytes("new") },
        }));
        Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "a.cfg")));
        Assert.False(File.Exists(Path.Combine(folder, "b.ini")));
        // Only a.cfg existed beforehand, so the backup holds just its one entry.
        using (var zip = ZipFile.OpenRead(Path.Combine(folder, Store.BackupName)))
            Assert.Single(zip.Entries);
    }
}
