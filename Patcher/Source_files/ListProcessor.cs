/*
 * Turns one manifest line at a time into a PatchFile appended to Globals.Files, and rejects
 * malformed lines with an InvalidDataException whose message carries the caller's line number.
 * Entries only accumulate, so a fresh parse needs Globals.Files cleared first, as the self-tests
 * do.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Patcher.Source_files
{
    /// <summary>
    /// Parses the patch manifest. The accepted layout is deliberately strict: relative
    /// path, SHA-256, and an unsigned byte count, separated by spaces or the pipe
    /// character.
    /// </summary>
    static class ListProcessor
    {
        public static void AddFile(string fileLine, int lineNumber)
        {
            if (string.IsNullOrWhiteSpace(fileLine))
                return;

            string line = fileLine.Trim();
            if (line.StartsWith("#", StringComparison.Ordinal))
                return;

            // A pipe anywhere selects pipe splitting, which keeps empty fields, so "a||b|c" gives
            // four parts and is rejected. Otherwise runs of spaces or tabs count as one separator,
            // so a path containing spaces needs the pipe form.
            string[] parts = line.Contains("|")
                ? line.Split(new[] { '|' })
                : line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length != 3)
                throw new InvalidDataException("Hibás patchlista-sor (" + lineNumber + "): " + fileLine);

            string relativePath = parts[0].Trim();
            // Lowercasing comes before validation, so uppercase hex is accepted and stored in
            // lowercase.
            string sha256 = parts[1].Trim().ToLowerInvariant();
            string sizeText = parts[2].Trim();

            if (!IsSha256(sha256))
                throw new InvalidDataException("A patchlista " + lineNumber + ". sorában nem 64 karakteres SHA-256 hash található.");

            long size;
            // NumberStyles.None accepts digits only, so "-1", "+5", " 12" and "1,000" fail to
            // parse, as does any value above long.MaxValue.
            if (!long.TryParse(sizeText, NumberStyles.None, CultureInfo.InvariantCulture, out size) || size < 0)
                throw new InvalidDataException("Hibás fájlméret a patchlista " + lineNumber + ". sorában.");

            // Validates that the path is relative and cannot escape the base directory.
            string fullName = Common.GetSafeLocalPath(relativePath);

            Globals.Files.Add(new Globals.PatchFile
            {
                RelativeName = Common.NormalizeRelativePath(relativePath),
                FullName = fullName,
                Sha256 = sha256,
                Size = size
            });
        }

        private static bool IsSha256(string value)
        {
            return value.Length == 64 && value.All(IsHexCharacter);
        }

        private static bool IsHexCharacter(char value)
        {
            return (value >= '0' && value <= '9')
                || (value >= 'a' && value <= 'f')
                || (value >= 'A' && value <= 'F');
        }
    }
}
