/*
 * Converts byte counts and timings into the percentages, speeds, sizes and remaining times that
 * the downloader and Common display. Speeds are passed around in kilobytes per second.
 * FormatDownloadSpeed and FormatRemainingTime return a dash for values they cannot show.
 */
using System;
using System.Diagnostics;

namespace Patcher.Source_files
{
    internal static class Computer
    {
        /// <summary>
        /// Percent of Globals.FullSize, truncated and clamped to 0..100. For example, 250 of 1000
        /// gives 25, and a zero or negative total gives 0.
        /// </summary>
        public static long Compute(long size)
        {
            if (Globals.FullSize <= 0) return 0;
            long calculated = (size * 100) / Globals.FullSize;
            if (calculated < 0) return 0;
            if (calculated > 100) return 100;
            return calculated;
        }

        public static double ComputeDownloadSize(double size)
        {
            return ((size / 1024) / 1024);
        }

        public static double ComputeDownloadSpeed(double size, Stopwatch stopwatch)
        {
            if (stopwatch == null || stopwatch.Elapsed.TotalSeconds <= 0) return 0;
            // Kilobytes per second over the stopwatch's elapsed time; zero elapsed time returns 0
            // instead of dividing by zero.
            return (size / 1024) / stopwatch.Elapsed.TotalSeconds;
        }

        public static string FormatDownloadSpeed(double speedKilobytesPerSecond)
        {
            if (double.IsNaN(speedKilobytesPerSecond) || double.IsInfinity(speedKilobytesPerSecond) || speedKilobytesPerSecond <= 0) return "—";
            // At 1024 KB/s and above the unit switches to MB/s: 2048 gives "2.00 MB/s" and 500
            // gives "500 KB/s". The number format follows the current culture.
            return speedKilobytesPerSecond >= 1024
                ? (speedKilobytesPerSecond / 1024.0).ToString("0.00") + " MB/s"
                : speedKilobytesPerSecond.ToString("0") + " KB/s";
        }

        public static string FormatBytes(long bytes)
        {
            // Negative counts display as 0 B; each threshold uses binary units, so 1536 bytes
            // gives "2 KB" after rounding.
            if (bytes < 0) bytes = 0;
            double value = bytes;
            if (value >= 1024.0 * 1024 * 1024) return (value / 1024 / 1024 / 1024).ToString("0.00") + " GB";
            if (value >= 1024.0 * 1024) return (value / 1024 / 1024).ToString("0.00") + " MB";
            if (value >= 1024.0) return (value / 1024).ToString("0") + " KB";
            return bytes + " B";
        }

        public static string FormatRemainingTime(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "—";
            TimeSpan remaining = TimeSpan.FromSeconds(seconds);
            bool en = Texts.CurrentLanguage == PatcherLanguage.English;
            // Example: 3725 seconds gives "1 h 2 min" and 75 seconds gives "1 min 15 sec". Under a
            // minute, only whole seconds are shown.
            if (remaining.TotalHours >= 1)
                return en ? ((int)remaining.TotalHours).ToString() + " h " + remaining.Minutes.ToString() + " min"
                          : ((int)remaining.TotalHours).ToString() + " óra " + remaining.Minutes.ToString() + " perc";
            if (remaining.TotalMinutes >= 1)
                return en ? ((int)remaining.TotalMinutes).ToString() + " min " + remaining.Seconds.ToString() + " sec"
                          : ((int)remaining.TotalMinutes).ToString() + " perc " + remaining.Seconds.ToString() + " másodperc";
            return Math.Max(0, remaining.Seconds).ToString() + (en ? " sec" : " másodperc");
        }
    }
}
