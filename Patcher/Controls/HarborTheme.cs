/*
 * Loads the patcher's skin from resources embedded in the assembly: four bitmaps, a layout table
 * and two UI string tables, one Hungarian and one English. R turns a layout entry into a
 * Rectangle. T and Notes choose the table from Texts.CurrentLanguage on every call, so a language
 * switch takes effect without reloading anything. UiState holds one control's text, enabled flag,
 * visibility and 0–100 value, and calls its callback only when a setter actually changes
 * something.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Patcher.Source_files;

namespace Patcher.Controls
{
    internal sealed class HarborTheme : IDisposable
    {
        public readonly Bitmap Background, Logo, HungarianFlag, EnglishFlag;
        /// <summary>
        /// Each entry is read by R as x, y, width and height at indexes 0 to 3.
        /// </summary>
        public readonly Dictionary<string, int[]> Layout;
        readonly Dictionary<string, object> hu, en;
        public const int DesignWidth = 1672, DesignHeight = 941;
        public HarborTheme()
        {
            Background = LoadBitmap("harbor_skin.png");
            Logo = LoadBitmap("logo.png");
            HungarianFlag = LoadBitmap("flag_hu.png");
            EnglishFlag = LoadBitmap("flag_en.png");
            var serializer = new JavaScriptSerializer();
            Layout = serializer.Deserialize<Dictionary<string, int[]>>(ReadResource("layout.json"));
            hu = serializer.Deserialize<Dictionary<string, object>>(ReadResource("ui.hu.json"));
            en = serializer.Deserialize<Dictionary<string, object>>(ReadResource("ui.en.json"));
        }
        static Stream Resource(string name)
        {
            // The resource name is the file name behind a fixed "Patcher.Skin." prefix. An absent
            // resource throws FileNotFoundException instead of returning null.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Patcher.Skin." + name);
            if (stream == null) throw new FileNotFoundException("Missing embedded skin resource: " + name);
            return stream;
        }
        public static string ReadResource(string name)
        {
            using (var stream = Resource(name))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }
        static Bitmap LoadBitmap(string name)
        {
            // The bitmap is copied so that the stream and the first Bitmap can be disposed, since
            // a GDI+ Bitmap built from a stream needs that stream kept open for its lifetime.
            using (var stream = Resource(name))
            using (var source = new Bitmap(stream))
                return new Bitmap(source);
        }
        public Rectangle R(string key)
        {
            var value = Layout[key];
            return new Rectangle(value[0], value[1], value[2], value[3]);
        }
        public bool English { get { return Texts.CurrentLanguage == PatcherLanguage.English; } }
        public string T(string key)
        {
            // A missing key returns the key itself, so an untranslated entry shows up as its key
            // instead of throwing.
            object value; return (English ? en : hu).TryGetValue(key, out value) ? Convert.ToString(value) : key;
        }
        public string[] Notes(string key)
        {
            // Unlike T, a missing key throws KeyNotFoundException here, and a value that is not
            // enumerable yields an empty array.
            var raw = (English ? en : hu)[key] as System.Collections.IEnumerable;
            var result = new List<string>();
            if (raw != null) foreach (var item in raw) result.Add(Convert.ToString(item));
            return result.ToArray();
        }
        public void Dispose() { Background.Dispose(); Logo.Dispose(); HungarianFlag.Dispose(); EnglishFlag.Dispose(); }
    }

    public sealed class UiState
    {
        readonly Action changed; bool enabled; int value; string text = ""; bool visible = true;
        public UiState(Action changed) { this.changed = changed; }
        public string Text { get { return text; } set { if (text != value) { text = value ?? ""; Invalidate(); } } }
        public bool Enabled { get { return enabled; } set { if (enabled != value) { enabled = value; Invalidate(); } } }
        public bool Visible { get { return visible; } set { if (visible != value) { visible = value; Invalidate(); } } }
        /// <summary>
        /// The value is clamped before the comparison, so setting 150 stores 100 and a second set
        /// of 150 raises no change.
        /// </summary>
        public int Value { get { return value; } set { int v = Math.Max(0, Math.Min(100, value)); if (this.value != v) { this.value = v; Invalidate(); } } }
        public void Invalidate() { if (changed != null) changed(); }
    }
}
