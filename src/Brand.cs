/*
 * Holds this build's fixed settings for one game as static members: product and folder names, game
 * file and folder names, cache locations, analytics values and web links. A few helpers turn a
 * game version string into paths relative to the game folder. ReportWebhook unscrambles its
 * constant on every read. The link properties start with defaults that LoadOverrides can replace
 * at run time from an XML file; every other member is either a compile-time constant or readonly.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Calvomex.ModManager
{
    public static class Brand
    {
        public const string ProductName = "Calvomex's WoT Mod Manager";
        // Single game this build manages: its id and player-facing name.
        public const string GameId = "WoT";
        public const string GameName = "World of Tanks";

        public const bool IsBeta = true;

        // App accent colour.
        public const string AccentColorHex = "#AB4C32";

        // Crash report endpoint, kept scrambled as an assembly constant.
        private const string ReportWebhookScrambled = "REPORT_WEBHOOK_PLACEHOLDER";

        /// <summary>
        /// The value is computed on each read and not cached. It is an empty string when the
        /// scrambled constant is empty or cannot be decoded.
        /// </summary>
        public static string ReportWebhook {
            get { return Unscramble(ReportWebhookScrambled); }
        }

        /// <summary>
        /// Reverses the scrambling in three steps: decode Base64, XOR every byte with a fixed
        /// one-byte key, then read the bytes as UTF-8. Any decode failure, such as input that is
        /// not valid Base64, is caught and returns an empty string, so callers never get an
        /// exception.
        /// </summary>
        private static string Unscramble(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            try {
                byte[] data = System.Convert.FromBase64String(value);
                for (int i = 0; i < data.Length; i++) data[i] = (byte)(data[i] ^ 0x5A);
                return Encoding.UTF8.GetString(data);
            } catch { return string.Empty; }
        }

        // --- Name-derived identifiers ---
        public const string VendorDirName = "Calvomex";
        public const string AppDirName = "WoTModManager";
        public const string FileBaseName = "Calvomex.WoTModManager";
        public const string PresetExtension = ".wotpreset";
        /// <summary>
        /// 20 × 1024 × 1024 × 1024 = 21,474,836,480 bytes (20 GiB). The L suffix makes the
        /// multiplication long, because the result is larger than int.MaxValue.
        /// </summary>
        public const long CacheWarningBytes = 20L * 1024 * 1024 * 1024;

        // --- Game constants ---
        public const string GameClientExe = "WorldOfTanks.exe";
        public const string GameLauncherExe = "WorldOfTanks.exe";
        public const string LooseModExtension = ".wotmod";
        public const string VersionFile = "version.xml";

        // Whether the game's reported version embeds a `mods_*` build id.
        public const bool GameDeclaresModsVersion = false;

        // Game folder layout
        public const string ModsDirName = "mods";
        public const string ResModsDirName = "res_mods";
        public const string BinDirName = "bin";
        public const string LastStartLog = "game.log";

        // Game subfolder in account caches and the legacy modpack installer's AppId
        public const string GameAppDataSubdir = "Wargaming.net\\WorldOfTanks";
        public const string LegacyModpackAppId = "Aslains_WoT_Modpack_Installer";

        // WGC product config keys
        public const string WgcAppPrefix = "wot.";
        public const string WgcPreferencesGameKey = "WOT";

        // Steam AppID of the game
        public const string SteamAppId = "1407200";

        // Analytics identifiers
        public const string Ga4MeasurementId = "GA4_MEASUREMENT_ID_PLACEHOLDER";
        public const string Ga4ApiSecret = "GA4_API_SECRET_PLACEHOLDER";

        /// <summary>
        /// Returns a path relative to the game folder, built with the platform separator. For
        /// example, version "x" gives res_mods\x on Windows, and a null or empty version gives
        /// plain res_mods.
        /// </summary>
        public static string ResModsRoot(string version)
        {
            if (!string.IsNullOrEmpty(version)) return Path.Combine(ResModsDirName, version);
            return ResModsDirName;
        }

        /// <summary>
        /// Uses the same rule as ResModsRoot, for the mods folder: a non-empty version becomes a
        /// subfolder, otherwise the bare folder name is returned.
        /// </summary>
        public static string ModsRoot(string version)
        {
            if (!string.IsNullOrEmpty(version)) return Path.Combine(ModsDirName, version);
            return ModsDirName;
        }

        public static string ResModsConfigsRoot(string version)
        {
            return Path.Combine(ResModsDirName, "configs");
        }

        public static string ExtraUnpackRootPath(string root, string version)
        {
            return null;
        }

        public static string EngineConfigSource(string version)
        {
            return Path.Combine("res", "engine_config.xml");
        }

        // Optional XML file whose elements replace the default links.
        public static void LoadOverrides(string overridePath)
        {
            // The whole load is wrapped so that a missing, locked or malformed file leaves the
            // current links unchanged instead of throwing.
            try {
                if (!File.Exists(overridePath)) return;
                XElement root = XDocument.Load(overridePath).Root;
                if (root == null) return;
                // Casting an absent element to string gives null, so ?? keeps the current value. A
                // present but empty element casts to an empty string and does replace the link.
                RootConfigUrl = (string)root.Element("RootConfigUrl") ?? RootConfigUrl;
                ForumUrl = (string)root.Element("ForumUrl") ?? ForumUrl;
                DiscordUrl = (string)root.Element("DiscordUrl") ?? DiscordUrl;
                WebsiteUrl = (string)root.Element("WebsiteUrl") ?? WebsiteUrl;
                PatreonUrl = (string)root.Element("PatreonUrl") ?? PatreonUrl;
                DonateEurUrl = (string)root.Element("DonateEurUrl") ?? DonateEurUrl;
                DonateUsdUrl = (string)root.Element("DonateUsdUrl") ?? DonateUsdUrl;
            } catch (Exception) { }
        }

        /// <summary>
        /// readonly only fixes which array each field points to. Callers can still overwrite the
        /// elements, so these arrays are shared, mutable state.
        /// </summary>
        public static readonly string[] ProcessPriorityExecutables = new string[] { "WorldOfTanks.exe" };
        public static readonly string ResModsSharedRoot = Path.Combine("res_mods", "mods");
        /// <summary>
        /// This path is written with a literal backslash, unlike ResModsSharedRoot above, which
        /// Path.Combine builds with the platform separator.
        /// </summary>
        public static readonly string GameScriptsModsRoot = "res\\scripts\\client\\gui\\mods";
        public static readonly string[] GameScriptsModsKnown = new string[] { "mod_tomatogg_autoupdate.pyc", "mod_skill4ltu_updater.pyc" };
        public static readonly string[] ExtraUnpackRoots = new string[0];
        public static readonly bool VersionIsBinFolder = false;
        public static readonly string[] ClientPatchTargets = new string[] { "preferences.xml" };
        public static readonly string[] PatchableExtensions = new string[] { ".xml", ".xc", ".json", ".cfg", ".po", ".txt" };
        public static readonly string[] GameLogNames = new string[] { "game.log", "xvm.log" };
        public static readonly bool HasModsDir = true;
        public static readonly bool HasModConfigs = true;
        /// <summary>
        /// These are relative folder names, some nested with a backslash. Single files to treat the
        /// same way are listed separately in GameCacheFiles.
        /// </summary>
        public static readonly string[] GameCacheSubdirs = new string[] {
            "account_caches", "battle_results", "clan_cache", "custom_data", "dossier_cache",
            "tutorial_cache", "veh_cmp_cache", "cef_cache", "battlehits", "profile",
            "xvm\\hitlog", "xvm\\cache", "xvm\\custom_data"
        };
        public static readonly string[] GameCacheFiles = new string[] { "mods\\lebwa\\gunmarks.json" };

        // --- Links (overridable via LoadOverrides) ---
        public static string RootConfigUrl { get; private set; } = "https://repo.modmanager.example/wot_modmanager/root.xml";
        /// <summary>
        /// The setters are private, so only LoadOverrides in this class can change these links.
        /// Until it runs, they hold the defaults shown.
        /// </summary>
        public static string ForumUrl { get; private set; } = "https://modmanager.example/";
        public static string DiscordUrl { get; private set; } = "https://discord.gg/INVITE_PLACEHOLDER";
        public static string WebsiteUrl { get; private set; } = "https://modmanager.example/";
        public static string PatreonUrl { get; private set; } = "https://www.patreon.com/modmanager-example";
        public static string DonateEurUrl { get; private set; } = "https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=EUR_BUTTON_ID_PLACEHOLDER";
        public static string DonateUsdUrl { get; private set; } = "https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=USD_BUTTON_ID_PLACEHOLDER";
    }
}
