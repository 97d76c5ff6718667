using System.Drawing;

namespace Patcher.Design
{
    /// <summary>
    /// The colours and fonts that the canvas paints with. Sizes are in design pixels of the
    /// 1672x941 skin, so they scale with the window.
    /// </summary>
    internal static class HarborStyle
    {
        public static readonly Color Ink = Color.FromArgb(229, 233, 236);
        public static readonly Color Muted = Color.FromArgb(151, 167, 179);
        public static readonly Color Gold = Color.FromArgb(216, 177, 105);
        public static readonly Color Panel = Color.FromArgb(25, 34, 44);
        public static readonly Color Track = Color.FromArgb(47, 61, 72);
        public static readonly Color Online = Color.FromArgb(96, 190, 120);
        public static readonly Color Offline = Color.FromArgb(214, 92, 82);
        /// <summary>Laid over a disabled action, so that it looks dimmed.</summary>
        public static readonly Color Dim = Color.FromArgb(150, 14, 20, 27);
        public static readonly Font Action = new Font("Segoe UI", 17f, FontStyle.Bold, GraphicsUnit.Pixel);
        public static readonly Font Text = new Font("Segoe UI", 19f, FontStyle.Regular, GraphicsUnit.Pixel);
        public static readonly Font Heading = new Font("Segoe UI", 22f, FontStyle.Bold, GraphicsUnit.Pixel);
    }
}
