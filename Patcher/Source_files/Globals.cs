using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Patcher.Source_files
{
    /// <summary>
    /// Global application state and constants.
    /// All URLs, file paths, and shared state in one place.
    /// </summary>
    static class Globals
    {
        // ====================================================================
        // URLs
        // ====================================================================

        /// <summary>Update server base URL.</summary>
        public const string PatchServerURL = "https://game-portal.example/patch/";

        /// <summary>Registration page.</summary>
        public const string RegisterURL = "https://game-portal.example/?p=register";

        /// <summary>Account/login page.</summary>
        public const string AccountURL = "https://game-portal.example/?p=login";

        /// <summary>Discord invite.</summary>
        public const string DiscordURL = "https://discord.gg/INVITE_CODE";

        /// <summary>Facebook page.</summary>
        public const string FacebookURL = "https://www.facebook.com/gameportal/";

        /// <summary>News / gallery page.</summary>
        public const string NewsURL = "https://game-portal.example/?p=gallery#r2-patch-20261007";

        /// <summary>Support / ticket system.</summary>
        public const string SupportURL = "https://game-portal.example/?p=support";

        // ====================================================================
        // File paths
        // ====================================================================

        /// <summary>Base directory where the patcher is running from.</summary>
        public static readonly string BaseDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>Patch manifest downloaded from the patch server.</summary>
        public const string PatchlistName = "patchlist_foxfs_sha256.txt";

        /// <summary>Game executable name.</summary>
        public const string BinaryName = "R2 - PriviVex.exe";

        /// <summary>Configuration tool executable name.</summary>
        public const string ConfigName = "config.exe";

        /// <summary>Command-line argument passed to the game.</summary>
        public const string GameArguments = "--r2-from-patcher";

        /// <summary>
        /// Holds null until assigned, because static reference fields start as null, so any reader
        /// must allow for that.
        /// </summary>
        public static pForm pForm;

        // ====================================================================
        // Shared state
        // ====================================================================

        /// <summary>Global file list — populated by ListProcessor.</summary>
        public static readonly List<PatchFile> Files = new List<PatchFile>();

        /// <summary>Files that need to be downloaded/replaced.</summary>
        public static readonly List<PatchFile> OutdatedFiles = new List<PatchFile>();

        

        /// <summary>Total byte size of all tracked files.</summary>
        public static long FullSize;

        /// <summary>Total bytes downloaded so far.</summary>
        public static long CompleteSize;

        // ====================================================================
        // Data classes
        // ====================================================================

        /// <summary>
        /// Represents a single file entry from the patch manifest.
        /// </summary>
        internal sealed class PatchFile
        {
            /// <summary>Path relative to BaseDirectory.</summary>
            public string RelativeName;

            /// <summary>Fully-qualified local path.</summary>
            public string FullName;

            /// <summary>SHA-256 from the manifest.</summary>
            public string Sha256;

            /// <summary>Expected file size in bytes.</summary>
            public long Size;
        }
    }
}
