/*
 * Holds the patcher's user-facing strings in two tables, Hungarian and English, and picks one by
 * the current language. The static constructor sets Hungarian, then reads a saved choice from a
 * per-user text file. SetLanguage changes the language and saves it to that file.
 * SetTemporaryLanguage changes it for the running process only. GetText looks up a key in the
 * active table and fills any {n} placeholders with the given arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Patcher.Source_files
{
    /// <summary>
    /// The two values are saved as "hu" and "en" in the preference file; no other values are read
    /// or written.
    /// </summary>
    internal enum PatcherLanguage
    {
        Hungarian,
        English
    }

    internal static class Texts
    {
        /// <summary>
        /// Default table, used whenever CurrentLanguage is not English. Keys should match the
        /// English table, because a key missing from the active table comes back as the key text
        /// itself. Placeholders such as {0} and {1} are filled by string.Format in GetText.
        /// </summary>
        private static readonly Dictionary<string, string> Hungarian = new Dictionary<string, string>
        {
            { "SELF_CHECK", "A patcher saját frissítésének ellenőrzése…" },
            { "SELF_DOWNLOAD", "Új patcher letöltése és ellenőrzése…" },
            { "SELF_RESTART", "A patcher frissült, újraindítás…" },
            { "SELF_ERROR", "A patcher önfrissítése most nem sikerült. A jelenlegi példány megmaradt; a játékfájlok ellenőrzése folytatódik. Következő indításkor újrapróbáljuk." },
            { "GAME_RUNNING", "A játék már fut. A frissítéshez zárd be a klienst." },
            { "RESUMING", "Letöltés folytatása…" },
            { "PAUSING", "Letöltés szüneteltetése…" },
            { "PAUSED", "A letöltés szünetel." },
            { "UNKNOWNERROR", "Kritikus hiba történt:\n{0}" },
            { "MISSINGBINARY", "A játékot nem lehet elindítani, mert a(z) {0} hiányzik." },
            { "MISSINGCONFIG", "A beállításokat nem lehet elindítani, mert a(z) {0} hiányzik." },
            { "CANNOTSTART", "A játék elindítása sikertelen:\n{0}" },
            { "NONETWORKDETAIL", "Nem sikerült csatlakozni a frissítési szerverhez:\n{0}" },
            { "CONNECTING", "Kapcsolódás a szerverhez..." },
            { "LISTDOWNLOAD", "Frissítési lista letöltése..." },
            { "LISTERROR", "A frissítési lista feldolgozása sikertelen:\n{0}" },
            { "CHECKFILE", "{0} ellenőrzése..." },
            { "DOWNLOADFILE", "{0} letöltése... {1} / {2}" },
            { "DOWNLOADERROR", "A(z) {0} fájl frissítése sikertelen:\n{1}" },
            { "COMPLETEPROGRESS", "{0}%" },
            { "CURRENTPROGRESS", "Aktuális fájl: {0}%" },
            { "CHECKCOMPLETE", "Minden fájl ellenőrizve, indíthatod a játékot!" },
            { "DOWNLOADCOMPLETE", "Minden fájl sikeresen letöltve!" },
            { "URLERROR", "A hivatkozás megnyitása sikertelen:\n{0}" },
            { "R2ADMINHINT", "Az R2 - PriviVex.exe rendszergazdai jogosultságot kér. A patcher normál jogosultsággal fut, de a kliens manifestje vagy kompatibilitási beállítása emelést követel." },
            { "UI_TITLE", "PriviVex - R2 Patcher" },
            { "UI_UPDATE_CENTER", "FRISSÍTÉSI KÖZPONT" },
            { "UI_STATUS", "ÁLLAPOT" },
            { "UI_START", "JÁTÉK INDÍTÁSA" },
            { "UI_SETTINGS", "⚙  BEÁLLÍTÁSOK" },
            { "UI_ACCOUNT", "FIÓK KEZELÉSE" },
            { "UI_REGISTER", "ÚJ FIÓK REGISZTRÁLÁSA" },
            { "UI_DISCORD", "DISCORD" },
            { "UI_FACEBOOK", "FACEBOOK" },
            { "UI_CONNECTION", "●  BIZTONSÁGOS KAPCSOLAT" },
            { "UI_SPEED", "LETÖLTÉSI SEBESSÉG" },
            { "UI_SOCIAL_SUBTITLE", "KÖZÖSSÉG" },
            { "UI_PATCH_SECURITY", "SHA-256 ELLENŐRZÉS" },
            { "UI_HUNGARIAN", "Magyar" },
            { "UI_ENGLISH", "English" },
            { "UI_DOWNLOADED", "LETÖLTVE:" },
            { "UI_SPEED_SHORT", "SEBESSÉG:" },
            { "UI_REMAINING", "HÁTRALÉVŐ IDŐ:" },
            { "UI_NEWS", "HÍREK" },
            { "UI_NEWS1", "♦  V1.09 - Aura rendszer   NEW" },
            { "UI_NEWS2", "♦  V1.08.1 - Új fegyverek és felszerelések" },
            { "UI_NEWS3", "♦  V1.08 - Automatikus farmrendszer" },
            { "UI_NEWS4", "♦  V1.07 - Metinkő farm 185 / Sasuke" },
            { "UI_NEWS5", "♦  V1.06 - 8-9. opt rendszer" },
            { "UI_MORE_INFO", "TOVÁBBI INFÓ  ↗" },
            { "UI_OPEN_FOLDER", "▣  MAPPA MEGNYITÁSA" },
            { "UI_VERIFY", "◈  ELLENŐRZÉS" },
            { "UI_EXIT", "↪  KILÉPÉS" },
            { "UI_UPDATING", "FRISSÍTÉS FOLYAMATBAN..." },
            { "UI_SUPPORT", "PROBLÉMA JELENTÉSE" }
        };

        /// <summary>
        /// Used only when CurrentLanguage is English. Each entry needs the same placeholders as its
        /// Hungarian partner, so that callers can pass the same arguments in either language.
        /// </summary>
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "SELF_CHECK", "Checking for a patcher update…" },
            { "SELF_DOWNLOAD", "Downloading and verifying the new patcher…" },
            { "SELF_RESTART", "Patcher updated; restarting…" },
            { "SELF_ERROR", "The patcher could not update itself now. Your current copy is preserved; game-file checking will continue. Self-update will retry at the next launch." },
            { "GAME_RUNNING", "The game is already running. Close it before updating." },
            { "RESUMING", "Resuming download…" },
            { "PAUSING", "Pausing download…" },
            { "PAUSED", "Download paused." },
            { "UNKNOWNERROR", "A critical error occurred:\n{0}" },
            { "MISSINGBINARY", "The game cannot be started because {0} is missing." },
            { "MISSINGCONFIG", "Settings cannot be started because {0} is missing." },
            { "CANNOTSTART", "The game could not be started:\n{0}" },
            { "NONETWORKDETAIL", "Could not connect to the update server:\n{0}" },
            { "CONNECTING", "Connecting to the server..." },
            { "LISTDOWNLOAD", "Downloading update list..." },
            { "LISTERROR", "The update list could not be processed:\n{0}" },
            { "CHECKFILE", "Checking {0}..." },
            { "DOWNLOADFILE", "Downloading {0}... {1} / {2}" },
            { "DOWNLOADERROR", "The update of {0} failed:\n{1}" },
            { "COMPLETEPROGRESS", "{0}%" },
            { "CURRENTPROGRESS", "Current file: {0}%" },
            { "CHECKCOMPLETE", "All files have been checked. You can start the game!" },
            { "DOWNLOADCOMPLETE", "All files were downloaded successfully!" },
            { "URLERROR", "The link could not be opened:\n{0}" },
            { "R2ADMINHINT", "R2 - PriviVex.exe is requesting administrator privileges. The patcher is running normally, but the client manifest or a Windows compatibility setting requires elevation." },
            { "UI_TITLE", "PriviVex - R2 Patcher" },
            { "UI_UPDATE_CENTER", "UPDATE CENTER" },
            { "UI_STATUS", "STATUS" },
            { "UI_START", "START GAME" },
            { "UI_SETTINGS", "⚙  SETTINGS" },
            { "UI_ACCOUNT", "ACCOUNT MANAGEMENT" },
            { "UI_REGISTER", "CREATE NEW ACCOUNT" },
            { "UI_DISCORD", "DISCORD" },
            { "UI_FACEBOOK", "FACEBOOK" },
            { "UI_CONNECTION", "●  SECURE CONNECTION" },
            { "UI_SPEED", "DOWNLOAD SPEED" },
            { "UI_SOCIAL_SUBTITLE", "COMMUNITY" },
            { "UI_PATCH_SECURITY", "SHA-256 VERIFIED" },
            { "UI_HUNGARIAN", "Magyar" },
            { "UI_ENGLISH", "English" },
            { "UI_DOWNLOADED", "DOWNLOADED:" },
            { "UI_SPEED_SHORT", "SPEED:" },
            { "UI_REMAINING", "TIME REMAINING:" },
            { "UI_NEWS", "NEWS" },
            { "UI_NEWS1", "♦  V1.09 - Aura system   NEW" },
            { "UI_NEWS2", "♦  V1.08.1 - New weapons and equipment" },
            { "UI_NEWS3", "♦  V1.08 - Automatic farming system" },
            { "UI_NEWS4", "♦  V1.07 - Metin farm 185 / Sasuke" },
            { "UI_NEWS5", "♦  V1.06 - 8-9 bonus system" },
            { "UI_MORE_INFO", "MORE INFO  ↗" },
            { "UI_OPEN_FOLDER", "▣  OPEN FOLDER" },
            { "UI_VERIFY", "◈  VERIFY" },
            { "UI_EXIT", "↪  EXIT" },
            { "UI_UPDATING", "UPDATE IN PROGRESS..." },
            { "UI_SUPPORT", "REPORT A PROBLEM" }
        };

        /// <summary>
        /// Per-user folder under local application data; the preference is kept separately for each
        /// Windows user.
        /// </summary>
        private static readonly string PreferenceDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PriviVex", "Patcher");
        /// <summary>
        /// Holds a single token, "en" or "hu". Surrounding whitespace is ignored when it is read.
        /// </summary>
        private static readonly string PreferenceFile = Path.Combine(PreferenceDirectory, "language.txt");

        /// <summary>
        /// Only the setters and the loader in this class change it. GetText reads it on every call,
        /// so a change shows up in the next looked-up string.
        /// </summary>
        public static PatcherLanguage CurrentLanguage { get; private set; }

        /// <summary>
        /// Runs once, before the first use of any member. Hungarian is set before loading, so a
        /// missing, unreadable or unrecognised file leaves Hungarian active.
        /// </summary>
        static Texts()
        {
            CurrentLanguage = PatcherLanguage.Hungarian;
            LoadLanguagePreference();
        }

        /// <summary>
        /// A file containing " EN \n" trims to "EN" and matches "en" without regard to case, so
        /// English is selected. Any other content leaves the current language as it was. That is
        /// Hungarian at startup, but a later call keeps whatever was active. An exception while
        /// reading resets the language to Hungarian.
        /// </summary>
        public static void LoadLanguagePreference()
        {
            try
            {
                if (File.Exists(PreferenceFile))
                {
                    string value = File.ReadAllText(PreferenceFile).Trim();
                    if (string.Equals(value, "en", StringComparison.OrdinalIgnoreCase))
                        CurrentLanguage = PatcherLanguage.English;
                    else if (string.Equals(value, "hu", StringComparison.OrdinalIgnoreCase))
                        CurrentLanguage = PatcherLanguage.Hungarian;
                }
            }
            catch { CurrentLanguage = PatcherLanguage.Hungarian; }
        }

        /// <summary>
        /// Changes only the in-memory value and writes nothing. The next LoadLanguagePreference
        /// call, or the next process start, brings back the saved choice.
        /// </summary>
        internal static void SetTemporaryLanguage(PatcherLanguage language)
        {
            CurrentLanguage = language;
        }

        /// <summary>
        /// The in-memory language is set before the write is tried. The current session therefore
        /// switches language even if saving fails, and the failure is swallowed. In that case the
        /// old choice comes back at the next start.
        /// </summary>
        public static void SetLanguage(PatcherLanguage language)
        {
            CurrentLanguage = language;
            try
            {
                // File.WriteAllText does not create missing folders, so the directory is created
                // first. Creating it is a no-op if it already exists.
                Directory.CreateDirectory(PreferenceDirectory);
                File.WriteAllText(PreferenceFile, language == PatcherLanguage.English ? "en" : "hu");
            }
            catch { }
        }

        /// <summary>
        /// In English, GetText("DOWNLOADFILE", "data.pak", 3, 10) returns "Downloading data.pak...
        /// 3 / 10". An unknown key such as "FOO" returns "FOO", so missing translations show up on
        /// screen instead of raising an error.
        /// </summary>
        public static string GetText(string key, params object[] arguments)
        {
            Dictionary<string, string> table = CurrentLanguage == PatcherLanguage.English ? English : Hungarian;
            string format;
            if (!table.TryGetValue(key, out format)) return key;
            // When no arguments are passed, the format is returned as-is without going through
            // string.Format, so braces in it stay literal. A single explicit null also counts as
            // no arguments. When arguments are given, string.Format throws FormatException if a
            // placeholder index is higher than the number of arguments.
            return arguments == null || arguments.Length == 0 ? format : string.Format(format, arguments);
        }
    }
}
