/*
 * Runs the patcher's form in this process against the patch server script, which Game.Server
 * controls. A test publishes random files, starts a form and pumps the message loop until the
 * status label shows an expected text. It then compares hashes of the game folder's files and
 * reads the server's access log. Each test's constructor clears the patch-test and slow folders
 * and patcher-ui.json and empties the log, and StartPatcher resets the static patch state before
 * patching begins. Game.AnswerBoxes closes and collects message boxes, so an unexpected box fails
 * an empty or single-box check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Patcher;
using Patcher.Source_files;
using Xunit;

/// <summary>
/// Patching against the patch server stand-in. The patcher's form runs in this process, as
/// Program.Main runs it, so its game folder is this assembly's folder (Globals.BaseDirectory);
/// the files published here stand under patch-test/ and slow/ in it.
/// </summary>
public class PatchTests : IDisposable
{
    /// <summary>
    /// The server script records each request here. Tests look for file names and range requests in
    /// it, and the constructor empties it so that a test sees only its own requests.
    /// </summary>
    internal static readonly string Log = "/tmp/patch-server/access.log";
    static readonly string Local = Path.Combine(Globals.BaseDirectory, "patch-test");
    static readonly Random random = new Random();

    /// <summary>
    /// Runs once, before the class's first test. The server then keeps running between tests, and
    /// the error test that stops it starts it again.
    /// </summary>
    static PatchTests() { Game.Server("start"); }

    public PatchTests()
    {
        // Clearing first means files left by a failed earlier test cannot be counted as already up
        // to date.
        Dispose();
        File.WriteAllText(Log, "");
    }

    public void Dispose()
    {
        foreach (var folder in new[] { Local, Path.Combine(Globals.BaseDirectory, "slow") })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        // Restores the default window settings after the status test, which writes this file.
        File.Delete(Path.Combine(Globals.BaseDirectory, "patcher-ui.json"));
    }

    static byte[] Bytes(int count) { var data = new byte[count]; random.NextBytes(data); return data; }
    internal static string Sha256(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Publishes the files as the patch, with a release descriptor older than this build, so that
    /// the self-update step lets patching go on.
    /// </summary>
    internal static string Publish(Dictionary<string, byte[]> files)
    {
        string folder = Game.NewFolder();
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file.Key)));
            File.WriteAllBytes(Path.Combine(folder, file.Key), file.Value);
        }
        Game.Server("publish \"" + folder + "\" \"" + Path.Combine(Game.Bin, "Patcher.exe") + "\" 1");
        return folder;
    }

    /// <summary>
    /// Overwrites the published list with one line of the form name|hash|size. A test can then list
    /// a file whose entry the served bytes do not match.
    /// </summary>
    static void RewriteList(string line) { File.WriteAllText("/tmp/patch-server/www/patch/" + Globals.PatchlistName, line + "\n"); }

    /// <summary>A new patcher, as a new start of the program: the form opens and patching begins.</summary>
    internal static pForm StartPatcher()
    {
        // Without this reset, static patch state from an earlier form would carry over into the
        // new form's list and totals.
        Common.ResetPatchState();
        // Unlike preview mode (true), false lets the network steps run once the form is shown.
        var form = new pForm(false);
        form.Show();
        return form;
    }

    /// <summary>
    /// Returns true once the status label shows the current language's text for the key. Returns
    /// false if the time runs out first.
    /// </summary>
    internal static bool Ends(pForm form, string key, int seconds = 60) { return Game.Pump(() => form.Status.Text == Texts.GetText(key), seconds); }
    /// <summary>
    /// Keeps only the first line of the formatted text, with the arguments filled in, so checks do
    /// not depend on what follows the first line break.
    /// </summary>
    static string FirstLine(string key, params object[] arguments) { return Texts.GetText(key, arguments).Split('\n')[0]; }

    [Fact]
    public void PatchDownloadsExactlyTheOutdatedFilesThenOnlyChecks()
    {
        // Four cases: a new small file, a new file in a subfolder, a file already identical
        // locally, and a file that a stopped download left partly fetched.
        var files = new Dictionary<string, byte[]>
        {
            { "patch-test/a.txt", Bytes(10) },
            { "patch-test/sub/b.bin", Bytes(200000) },
            { "patch-test/same.txt", Bytes(100) },
            { "patch-test/part.bin", Bytes(1048576) },
        };
        Publish(files);
        Directory.CreateDirectory(Local);
        string same = Path.Combine(Local, "same.txt"), part = Path.Combine(Local, "part.bin");
        File.WriteAllBytes(same, files["patch-test/same.txt"]);
        // Sets an old write time that any rewrite would change; the check after patching expects
        // it untouched.
        File.SetLastWriteTimeUtc(same, new DateTime(2020, 1, 1));
        // A download stopped after 300 KB: the partial file and its "hash|size" record.
        File.WriteAllBytes(part + ".download", files["patch-test/part.bin"].Take(307200).ToArray());
        // 307200 bytes is 300 × 1024. The record gives the full file's hash and its size of
        // 1048576.
        File.WriteAllText(part + ".download.sha256", Sha256(files["patch-test/part.bin"]) + "|1048576");

        using (var form = StartPatcher())
        {
            // An empty list means no message box opened at any point in the download.
            Assert.Empty(Game.AnswerBoxes(() => Assert.True(Ends(form, "DOWNLOADCOMPLETE")), form));
            Assert.True(form.View.EnabledAction("start") && form.Config.Enabled && form.Verify.Enabled);
            Assert.Equal(100, form.completeProgress.Value);
        }
        foreach (var file in files)
            Assert.Equal(Sha256(file.Value), Sha256(File.ReadAllBytes(Path.Combine(Globals.BaseDirectory, file.Key))));
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(same));
        string log = File.ReadAllText(Log);
        // The identical file is never requested. The partial file is resumed from byte 307200 with
        // a 206 reply instead of being fetched whole.
        Assert.DoesNotContain("same.txt", log);
        Assert.Contains("part.bin HTTP/1.1 206 bytes=307200-", log);

        // A second start finds every file matching and stops at CHECKCOMPLETE without downloading
        // anything.
        using (var form = StartPatcher())
            Assert.Empty(Game.AnswerBoxes(() => Assert.True(Ends(form, "CHECKCOMPLETE")), form));
    }

    [Fact]
    public void PauseKeepsThePartialFileAndResumeFinishesIt()
    {
        byte[] big = Bytes(3000000);
        Publish(new Dictionary<string, byte[]> { { "slow/big.bin", big } });
        string path = Path.Combine(Globals.BaseDirectory, "slow", "big.bin");
        using (var form = StartPatcher())
        {
            var boxes = Game.AnswerBoxes(() =>
            {
                // Waits until the downloaded label has left its dash placeholder and the
                // downloader accepts a pause.
                Assert.True(Game.Pump(() => form.DownloadedValue.Text != "—" && FileDownloader.CanTogglePause, 30));
                Assert.NotEqual("—", form.SpeedValue.Text);
                Assert.NotEqual("—", form.EtaValue.Text);
                form.Activate("pause");
                Assert.True(Ends(form, "PAUSED", 20));
                Assert.True(form.Paused);
                long partial = new FileInfo(path + ".download").Length;
                Assert.InRange(partial, 1, big.Length - 1);
                // After a second of pumping, the size is unchanged, which shows that nothing is
                // written while paused.
                Game.Pump(() => false, 1);
                Assert.Equal(partial, new FileInfo(path + ".download").Length);
                // Closing asks first while the download is unfinished; the box is not answered Yes.
                form.Close();
                // AnswerBoxes closes the confirmation without answering Yes, so the form stays
                // open.
                Assert.False(form.IsDisposed);
                form.Activate("pause");
                Assert.True(Ends(form, "DOWNLOADCOMPLETE", 30));
                // The resume asks for a range starting at the partial file's length.
                Assert.Contains("big.bin HTTP/1.1 206 bytes=" + partial + "-", File.ReadAllText(Log));
            }, form);
            Assert.Contains(form.View.Theme.T("close_confirm"), boxes.Single());
        }
        Assert.Equal(Sha256(big), Sha256(File.ReadAllBytes(path)));
    }

    [Fact]
    public void VerifyDownloadsADamagedFileAgainAndIsRefusedWhileTheGameRuns()
    {
        byte[] data = Bytes(100000);
        Publish(new Dictionary<string, byte[]> { { "patch-test/v.bin", data } });
        string path = Path.Combine(Local, "v.bin");
        using (var form = StartPatcher())
        {
            Assert.Empty(Game.AnswerBoxes(() =>
            {
                Assert.True(Ends(form, "DOWNLOADCOMPLETE"));
                // Same size, different bytes: only a hash comparison can detect this damage.
                File.WriteAllBytes(path, Bytes(100000));
                form.Activate("verify");
                Assert.True(Ends(form, "DOWNLOADCOMPLETE"));
            }, form));
            Assert.Equal(Sha256(data), Sha256(File.ReadAllBytes(path)));

            var info = new ProcessStartInfo(Path.Combine(Globals.BaseDirectory, Game.Client)) { UseShellExecute = false, WorkingDirectory = Game.NewFolder() };
            using (var client = Process.Start(info))
            {
                try
                {
                    Thread.Sleep(500);
                    var boxes = Game.AnswerBoxes(() => form.Activate("verify"), form);
                    Assert.Contains(Texts.GetText("GAME_RUNNING"), boxes.Single());
                    // Verify is refused with a single GAME_RUNNING box, and the status stays at
                    // DOWNLOADCOMPLETE.
                    Assert.Equal(Texts.GetText("DOWNLOADCOMPLETE"), form.Status.Text);
                }
                finally { client.Kill(); }
            }
        }
    }

    [Fact]
    public void ListDownloadAndServerErrorsAreShown()
    {
        Publish(new Dictionary<string, byte[]> { { "patch-test/bad.bin", Bytes(1000) } });
        // A file whose download never matches the list's hash pauses the downloader.
        RewriteList("patch-test/bad.bin|" + new string('a', 64) + "|1000");
        using (var form = StartPatcher())
        {
            var boxes = Game.AnswerBoxes(() => Assert.True(Ends(form, "PAUSED")), form);
            Assert.Contains(FirstLine("DOWNLOADERROR", "patch-test/bad.bin", ""), boxes.Single());
            Assert.True(form.Paused && !form.Start.Enabled);
        }
        // The pause of that download is ended as a close of the patcher would end it.
        FileDownloader.CancelForExit();

        // A hash field that is not a hash makes the list itself fail: one LISTERROR box appears,
        // and then the form disposes itself.
        RewriteList("patch-test/bad.bin|not-a-hash|1000");
        using (var form = StartPatcher())
        {
            var boxes = Game.AnswerBoxes(() => Game.Pump(() => form.IsDisposed, 30), form);
            Assert.Contains(FirstLine("LISTERROR", ""), boxes.Single());
            Assert.True(form.IsDisposed);
        }

        // With the server down, two boxes follow in order: first the self-update error, then the
        // no-network detail. The update log in the game folder records check_failed.
        Game.Server("stop");
        // The finally block restarts the server even when the test fails, because later tests need
        // it.
        try
        {
            using (var form = StartPatcher())
            {
                var boxes = Game.AnswerBoxes(() => Game.Pump(() => form.IsDisposed, 60), form);
                Assert.Equal(2, boxes.Length);
                Assert.Contains(Texts.GetText("SELF_ERROR"), boxes[0]);
                Assert.Contains(FirstLine("NONETWORKDETAIL", ""), boxes[1]);
                Assert.True(form.IsDisposed);
            }
            Assert.Contains("check_failed", File.ReadAllText(Path.Combine(Globals.BaseDirectory, "r2-patcher-update.log")));
        }
        finally { Game.Server("start"); }
    }

    [Fact]
    public void ServerStatusIsShownWithThePlayerCount()
    {
        // The form reads this file when it is built. It supplies the status address and a window
        // width, which sets ClientSize.
        File.WriteAllText(Path.Combine(Globals.BaseDirectory, "patcher-ui.json"),
            "{\"ServerStatusUrl\":\"https://game-portal.example/status.json\",\"WindowWidth\":1000}");
        foreach (var status in new[] { "{\"online\":true,\"players\":42}", "{\"online\":false}" })
        {
            Game.Server("status '" + status + "'");
            // The form is never shown, yet it still fetches the status; ServerOnline stops being
            // null once an answer is read.
            using (var form = new pForm(false))
            {
                Assert.Equal(1000, form.ClientSize.Width);
                Assert.True(Game.Pump(() => form.ServerOnline != null, 20));
                Assert.Equal(status.Contains("true"), form.ServerOnline);
                Assert.Equal(status.Contains("42") ? 42 : (int?)null, form.PlayerCount);
            }
        }
        // A status that cannot be read stays unknown.
        File.WriteAllText(Path.Combine(Globals.BaseDirectory, "patcher-ui.json"), "{\"ServerStatusUrl\":\"https://game-portal.example/missing.json\"}");
        using (var form = new pForm(false))
        {
            // Waits until the request reaches the server's log, then waits a further second so the
            // failed answer has been handled.
            Game.Pump(() => File.ReadAllText(Log).Contains("missing.json"), 20);
            Game.Pump(() => false, 1);
            Assert.Null(form.ServerOnline);
        }
    }

    [Fact]
    public void CheckCountsMatchingFilesAndQueuesTheRest()
    {
        // Calls the static list and check functions directly, with no form involved.
        Common.ResetPatchState();
        Directory.CreateDirectory(Local);
        string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        File.WriteAllText(Path.Combine(Local, "ok.bin"), "abc");
        File.WriteAllText(Path.Combine(Local, "size.bin"), "abcd");
        File.WriteAllText(Path.Combine(Local, "hash.bin"), "abd");
        int line = 0;
        // ok.bin matches both the 3-byte size and the hash. size.bin has 4 bytes, hash.bin has 3
        // bytes of other content, and missing.bin does not exist. AddFile receives 1 to 4 as line
        // numbers.
        foreach (var name in new[] { "ok.bin", "size.bin", "hash.bin", "missing.bin" })
            ListProcessor.AddFile("patch-test/" + name + "|" + abc + "|3", ++line);
        // The patcher's own executable, whatever the list says of it, is the self-updater's.
        Globals.Files.Add(new Globals.PatchFile { RelativeName = "Patcher.exe", FullName = Application.ExecutablePath, Sha256 = abc, Size = 5 });
        var reported = new List<int>();
        ListDownloader.CheckFiles((percent, name) => reported.Add(percent));
        Assert.Equal(new[] { "patch-test/size.bin", "patch-test/hash.bin", "patch-test/missing.bin" }, Globals.OutdatedFiles.Select(f => f.RelativeName));
        // FullSize counts every listed file: 4 × 3 + 5 = 17. CompleteSize counts only the files
        // not queued: ok.bin's 3 plus the executable's 5 = 8.
        Assert.Equal(17, Globals.FullSize);
        Assert.Equal(8, Globals.CompleteSize);
        // Five files give 0, 20, 40, 60 and 80. Each report comes before its file is checked, at
        // index × 100 / 5, so there is no report at 100.
        Assert.Equal(new[] { 0, 20, 40, 60, 80 }, reported);
        Common.ResetPatchState();
    }

    [Fact]
    public void NewerPatcherIsDownloadedStagedAndInstalledByItsHelper()
    {
        // The install replaces this copy in its own folder, leaving the build folder's patcher as
        // it was.
        string folder = Game.NewFolder(), patcher = Path.Combine(folder, "Patcher.exe");
        File.Copy(Path.Combine(Game.Bin, "Patcher.exe"), patcher);
        // Another build: the same program with other bytes at its end, at this build's revision.
        byte[] newer = File.ReadAllBytes(patcher).Concat(new byte[64]).ToArray();
        string release = Path.Combine(Game.NewFolder(), "Patcher.exe");
        File.WriteAllBytes(release, newer);
        Game.Server("publish \"" + Game.NewFolder() + "\" \"" + release + "\"");
        // KillIn ends any patcher or helper still running from the folder, whether the test passes
        // or fails.
        try
        {
            // The patcher stages the download, starts its helper and exits.
            Assert.Equal(0, Game.Run(patcher, "", folder, 60, Game.NewFolder()));
            string job = Directory.GetDirectories(Path.Combine(folder, ".r2-patcher-update"), "job-*").Single();
            string manifest = Path.Combine(job, "job.json");
            Assert.Contains(Sha256(newer), File.ReadAllText(manifest));
            // The helper logs what it did. Under Mono it may still find the old patcher running, as
            // WaitForExit does not wait for a process that is not its child: it then installs
            // nothing, and the apply command, run once the old process is gone, installs the job.
            if (!Game.WaitForText(Path.Combine(folder, "r2-patcher-update.log")).Contains("installed"))
                Assert.Equal(0, Game.Run(Path.Combine(job, "helper.exe"), "--r2-apply-self-update \"" + manifest + "\" " + Sha256(File.ReadAllBytes(manifest)), job, 60));
            Assert.Equal(Sha256(newer), Sha256(File.ReadAllBytes(patcher)));
        }
        finally { Game.KillIn(folder); }
    }
}
