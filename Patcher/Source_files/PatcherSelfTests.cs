/*
 * Runs offline checks of the patcher's constants, path and URI guards, hashing, manifest, release
 * and status parsing, and the form's rendering, and records one PASS or FAIL line per check in a
 * static report. Check runs each body and turns any exception into a counted failure, so later
 * checks still run, while Assert and MustThrow signal problems by throwing. Run resets the shared
 * state, writes PNG previews and SELF_TEST_RESULT.txt into a SelfTest folder under the base
 * directory, and returns 0 only when nothing failed. It changes Globals.Files and the current
 * language along the way and restores both in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Patcher.Controls;
using Patcher.Design;

namespace Patcher.Source_files
{
    /// <summary>
    /// Offline checks for the patcher. These tests deliberately do not
    /// download launcher binaries, contact update servers, or launch the game.
    /// </summary>
    internal static class PatcherSelfTests
    {
        /// <summary>
        /// Both are static and shared by every Check call; Run resets them at its start.
        /// </summary>
        private static int failures;
        private static readonly List<string> report = new List<string>();

        /// <summary>
        /// Any exception from the body becomes a failure, including those thrown by Assert and
        /// MustThrow. Only the message is recorded, not the stack trace.
        /// </summary>
        private static void Check(string name, Action body)
        {
            try
            {
                body();
                report.Add("PASS  " + name);
            }
            catch (Exception exception)
            {
                failures++;
                report.Add("FAIL  " + name + ": " + exception.Message);
            }
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition)
                throw new Exception(message);
        }

        /// <summary>
        /// Any exception type counts as a rejection, whatever its cause.
        /// </summary>
        private static void MustThrow(Action action)
        {
            bool rejected = false;
            try
            {
                action();
            }
            catch
            {
                rejected = true;
            }

            // This runs outside the try, so the "Expected rejection." exception reaches Check
            // instead of being swallowed by the bare catch above.
            Assert(rejected, "Expected rejection.");
        }

        public static int Run()
        {
            failures = 0;
            report.Clear();
            string output = Path.Combine(Globals.BaseDirectory, "SelfTest");
            Directory.CreateDirectory(output);
            // Saved so the per-language loop below can be undone in the finally block.
            PatcherLanguage originalLanguage = Texts.CurrentLanguage;

            try
            {
                Check("R2 FoxFS launch contract", delegate
                {
                    Assert(Globals.BinaryName == "R2 - PriviVex.exe", "Wrong client executable.");
                    Assert(Globals.GameArguments == "--r2-from-patcher", "Missing informational patcher flag.");
                });

                Check("existing patch directory and FoxFS manifest", delegate
                {
                    Assert(Globals.PatchServerURL == "https://game-portal.example/patch/", "Wrong update directory.");
                    Assert(Globals.PatchlistName == "patchlist_foxfs_sha256.txt", "Wrong FoxFS manifest.");
                    // The base URL ends in '/', so the manifest name is appended under /patch/.
                    // Without that slash, Uri would replace the last segment, and "patch" would be
                    // lost from the path.
                    Uri manifest = new Uri(new Uri(Globals.PatchServerURL), Globals.PatchlistName);
                    Assert(
                        manifest.AbsoluteUri == "https://game-portal.example/patch/patchlist_foxfs_sha256.txt",
                        "Wrong manifest URI.");
                    // The test expects a relative archive name to resolve inside the /patch/
                    // directory.
                    Uri archive = Common.GetSafeDownloadUri("pack/r2_privivex_01.rmx");
                    Assert(archive.AbsolutePath == "/patch/pack/r2_privivex_01.rmx", "Archive path is outside the existing patch directory.");
                });

                Check("safe local path", delegate
                {
                    Assert(Common.GetSafeLocalPath("pack/test.eix").StartsWith(Globals.BaseDirectory, StringComparison.OrdinalIgnoreCase), "Wrong base directory.");
                });

                Check("reject traversal and absolute paths", delegate
                {
                    // Each entry either climbs above the base directory or is rooted, and each one
                    // must be refused.
                    string[] attacks = new[] { "../outside.bin", "../../x", "C:/Windows/test", @"/root/test" };
                    foreach (string attack in attacks)
                    {
                        // The local copy gives each delegate its own captured value.
                        string value = attack;
                        MustThrow(delegate { Common.GetSafeLocalPath(value); });
                    }
                });

                Check("HTTPS patch URI", delegate
                {
                    // The space in the name must appear percent-encoded as %20 in the absolute
                    // URI.
                    Uri uri = Common.GetSafeDownloadUri("pack/test file.eix");
                    Assert(uri.Scheme == "https" && uri.Host == "game-portal.example" && uri.AbsoluteUri.Contains("test%20file"), "Unsafe URI.");
                });

                Check("SHA-256 known fixture", delegate
                {
                    string file = Path.GetTempFileName();
                    try
                    {
                        // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly
                        // the three bytes being hashed.
                        File.WriteAllText(file, "abc", new UTF8Encoding(false));
                        Assert(Common.ComputeSha256(file) == "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", "Incorrect SHA-256.");
                    }
                    finally { File.Delete(file); }
                });

                Check("valid patch entry", delegate
                {
                    // Cleared first so that Count == 1 reflects only this entry, whatever earlier
                    // code added.
                    Globals.Files.Clear();
                    ListProcessor.AddFile("pack/test.eix|" + new string('a', 64) + "|123", 1);
                    Assert(Globals.Files.Count == 1 && Globals.Files[0].Size == 123, "Wrong parsed entry.");
                });

                Check("reject bad hash, negative size and traversal", delegate
                {
                    // Each line breaks a different rule: a three-character hash, a signed size
                    // that the digits-only parse refuses, and a path that leaves the base
                    // directory.
                    MustThrow(delegate { ListProcessor.AddFile("pack/test|abc|123", 1); });
                    MustThrow(delegate { ListProcessor.AddFile("pack/test|" + new string('a', 64) + "|-1", 1); });
                    MustThrow(delegate { ListProcessor.AddFile("../test|" + new string('a', 64) + "|1", 1); });
                });

                Check("idle pause state", delegate
                {
                    // Expects no transfer to be running or pausable while the tests execute.
                    Assert(!FileDownloader.IsActive && !FileDownloader.CanTogglePause, "Unexpected active transfer.");
                });

                Check("strict self-update descriptor", delegate
                {
                    // A complete descriptor must parse. An empty object, input longer than 4096
                    // characters, and file values that are a relative climb, a full URL or another
                    // executable name must all be refused.
                    SelfUpdater.Release release = SelfUpdater.ParseRelease(
                        "{\"kind\":\"r2-patcher\",\"protocol\":1,\"revision\":2026100703,\"file\":\"Patcher.exe\",\"sha256\":\"" + new string('a', 64) + "\",\"bytes\":2600000}");
                    Assert(release.file == "Patcher.exe" && release.revision == 2026100703L, "Wrong release identity.");
                    MustThrow(delegate { SelfUpdater.ParseRelease("{}"); });
                    MustThrow(delegate { SelfUpdater.ParseRelease(new string('a', 4097)); });
                    foreach (string bad in new[] { "../Patcher.exe", "https://other.example/a.exe", "R2.exe" })
                    {
                        MustThrow(delegate
                        {
                            SelfUpdater.ParseRelease("{\"kind\":\"r2-patcher\",\"protocol\":1,\"revision\":1,\"file\":\"" + bad + "\",\"sha256\":\"" + new string('a', 64) + "\",\"bytes\":2600000}");
                        });
                    }
                });

                Check("own executable is not overwritten by normal downloads", delegate
                {
                    // The running executable must be recognised as the patcher's own image, and a
                    // game file in the base directory must not be.
                    Assert(SelfUpdater.IsOwnImage(Application.ExecutablePath), "Own image not recognised.");
                    Assert(!SelfUpdater.IsOwnImage(Common.GetSafeLocalPath("R2.exe")), "Game misidentified as patcher.");
                });

                Check("real status JSON", delegate
                {
                    // Players is nullable, and a present value must come through unchanged.
                    ServerSnapshot snapshot = ServerStatusService.Parse("{\"online\":true,\"players\":12}");
                    Assert(snapshot.Online && snapshot.Players.GetValueOrDefault() == 12, "Incorrect server data.");
                });

                Check("no fabricated player count", delegate
                {
                    // When the JSON has no players field, the parsed count must stay empty instead
                    // of defaulting to a number.
                    Assert(!ServerStatusService.Parse("{\"online\":false}").Players.HasValue, "Player count fabricated.");
                });

                Check("reject invalid status fields", delegate
                {
                    // A string where a boolean is expected, a negative player count and an old
                    // updated_at timestamp must each be refused.
                    MustThrow(delegate { ServerStatusService.Parse("{\"online\":\"true\"}"); });
                    MustThrow(delegate { ServerStatusService.Parse("{\"online\":true,\"players\":-5}"); });
                    MustThrow(delegate { ServerStatusService.Parse("{\"online\":true,\"updated_at\":\"2000-01-01T00:00:00Z\"}"); });
                });

                // The form is disposed when the UI checks end. An exception while constructing it
                // lands in the outer catch and skips every remaining check.
                using (pForm form = new pForm(true))
                {
                    HarborCanvas view = form.View;

                    Check("embedded artwork and layout", delegate
                    {
                        Assert(view.Theme.Background.Width == HarborTheme.DesignWidth && view.Theme.Background.Height == HarborTheme.DesignHeight, "Wrong skin canvas.");
                        foreach (KeyValuePair<string, int[]> area in view.Theme.Layout)
                        {
                            int[] r = area.Value;
                            // Each layout entry is read as x, y, width and height. It must be
                            // non-negative, have a positive size, and fit inside the design
                            // canvas, for example x + width ≤ DesignWidth.
                            Assert(r.Length == 4 && r[0] >= 0 && r[1] >= 0 && r[2] > 0 && r[3] > 0 && r[0] + r[2] <= HarborTheme.DesignWidth && r[1] + r[3] <= HarborTheme.DesignHeight, "Out-of-canvas area: " + area.Key);
                        }
                    });

                    // The language is switched for real here, so the notes, texts and renderings
                    // below are produced in each language in turn.
                    foreach (PatcherLanguage language in new[] { PatcherLanguage.Hungarian, PatcherLanguage.English })
                    {
                        Texts.SetTemporaryLanguage(language);
                        string suffix = language == PatcherLanguage.English ? "en" : "hu";

                        Check(suffix + " player-facing release notes", delegate
                        {
                            // Each notes column must have exactly nine lines, and the joined text
                            // must not contain any of the listed phrases.
                            Assert(view.Theme.Notes("notes_left").Length == 9 && view.Theme.Notes("notes_right").Length == 9, "Missing revised October release notes.");
                            string joined = string.Join(" ", view.Theme.Notes("notes_left")) + string.Join(" ", view.Theme.Notes("notes_right"));
                            Assert(!joined.ToLowerInvariant().Contains("cube") && !joined.Contains("500 MB") && !joined.Contains("questford") && !joined.Contains("translations restored") && !joined.Contains("Petikonok") && !joined.Contains("inventory icons"), "Technical release notes retained.");
                            Assert(view.Theme.T("date").Contains("2026"), "Missing release date.");
                            Assert(Globals.NewsURL == "https://game-portal.example/?p=gallery#r2-patch-20261007", "Incorrect patch-notes link.");
                            // The test treats a translation equal to its own key as missing.
                            Assert(view.Theme.T("start") != "start", "Missing translation.");
                        });

                        foreach (string tab in new[] { "home", "settings", "support" })
                        {
                            // ChangePage runs outside Check, so an exception here reaches the
                            // outer catch and ends all remaining checks as a setup failure.
                            view.ChangePage(tab);
                            string tabName = tab;
                            Check(suffix + " " + tabName + " native rendering", delegate
                            {
                                // The preview is rendered at width 1280 and saved per language and
                                // tab, then disposed. Every action the view exposes must also have
                                // a layout area.
                                using (Bitmap rendered = view.RenderPreview(1280))
                                {
                                    rendered.Save(Path.Combine(output, "native_" + suffix + "_" + tabName + ".png"), ImageFormat.Png);
                                }
                                foreach (string action in view.Actions())
                                    Assert(view.Theme.Layout.ContainsKey(action), "Action missing: " + action);
                            });
                        }
                    }

                    Check("disabled launch and verification", delegate
                    {
                        // Disabling the form's controls must also disable the matching actions in
                        // the view.
                        form.Start.Enabled = false;
                        form.Verify.Enabled = false;
                        Assert(!view.EnabledAction("start") && !view.EnabledAction("verify"), "Disabled action remained active.");
                    });

                    Check("state clamps progress", delegate
                    {
                        // The progress setter is expected to clamp to the range 0 to 100, so -3
                        // reads back as 0 and 200 as 100.
                        form.completeProgress.Value = -3;
                        Assert(form.completeProgress.Value == 0, "Negative progress.");
                        form.completeProgress.Value = 200;
                        Assert(form.completeProgress.Value == 100, "Progress > 100.");
                    });
                }
            }
            catch (Exception exception)
            {
                // Counts as a single failure and records the full exception text, stack trace
                // included, unlike Check, which records only the message.
                failures++;
                report.Add("FAIL  Test setup: " + exception);
            }
            finally
            {
                // Restores the saved language and removes the test entries from Globals.Files,
                // even after a setup failure.
                Texts.SetTemporaryLanguage(originalLanguage);
                Globals.Files.Clear();
            }

            report.Add("");
            report.Add("Failures: " + failures);
            report.Add("Offline tests only; live update/server/game launch are not exercised.");
            // The report is written whether or not setup failed, so the result file always
            // reflects the final failure count.
            File.WriteAllLines(Path.Combine(output, "SELF_TEST_RESULT.txt"), report.ToArray(), Encoding.UTF8);
            // 0 when every check passed, 1 otherwise.
            return failures == 0 ? 0 : 1;
        }
    }
}
