/*
 * Loads the patcher's UI settings from patcher-ui.json in the base directory. It falls back to
 * constructor defaults when the file is absent, longer than 8192 characters, unreadable or not
 * valid JSON, and clamps the numeric values into fixed ranges.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Patcher.Source_files
{
    public sealed class PatcherOptions
    {
        public int WindowWidth { get; set; }
        public string ServerStatusUrl { get; set; }
        public int StatusRefreshSeconds { get; set; }

        public PatcherOptions()
        {
            this.WindowWidth = 1280;
            this.ServerStatusUrl = "";
            this.StatusRefreshSeconds = 60;
        }

        public static PatcherOptions Load()
        {
            try
            {
                string path = Path.Combine(Globals.BaseDirectory, "patcher-ui.json");
                if (!File.Exists(path)) return new PatcherOptions();
                string json = File.ReadAllText(path, Encoding.UTF8);
                // This counts characters, not bytes. Any exception here, including this one, is
                // caught below and yields defaults.
                if (json.Length > 8192) throw new InvalidDataException("patcher-ui.json is too large.");
                PatcherOptions options = new JavaScriptSerializer().Deserialize<PatcherOptions>(json);
                if (options == null) return new PatcherOptions();
                // The width is clamped into 960..1920, so 800 becomes 960 and 2560 becomes 1920.
                // The refresh interval is clamped the same way into 30..300 seconds.
                options.WindowWidth = Math.Max(960, Math.Min(1920, options.WindowWidth));
                options.StatusRefreshSeconds = Math.Max(30, Math.Min(300, options.StatusRefreshSeconds));
                options.ServerStatusUrl = options.ServerStatusUrl ?? "";
                return options;
            }
            catch (Exception)
            {
                return new PatcherOptions();
            }
        }
    }
}
