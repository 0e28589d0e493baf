/*
 * Loads and saves the application's AppConfig as XML in a folder named by a registry value or,
 * failing that, the common application-data folder, with a per-user fallback folder. Load prefers
 * an existing fallback file, restores a missing file from its .bak spare, deserializes, migrates
 * an old accent flag, clears leftover .tmp files and then tries to move settings back to the
 * primary folder. Save refreshes the spare, then tries an atomic temp-and-replace write, a plain
 * write, and finally the fallback folder, recording total failure in SaveIsBroken.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Calvomex.ModManager.Models;
using Microsoft.Win32;

namespace Calvomex.ModManager.Services
{
    public class ConfigurationService
    {
        public AppConfig Config { get; private set; } = new AppConfig();
        public string DataDirectory { get; }
        public string ConfigPath { get; private set; }
        public bool UsingFallbackLocation { get; private set; }
        public bool SaveIsBroken { get; private set; }

        /// <summary>
        /// Only paths are computed here; nothing touches the disk until Load.
        /// </summary>
        public ConfigurationService()
        {
            DataDirectory = ResolveDataDirectory();
            ConfigPath = Path.Combine(DataDirectory, "Calvomex.WoTModManager.config");
        }

        /// <summary>
        /// The short language code the setup ran in ("pl", "cz"...), which it leaves beside the
        /// data folder value; null when there is none.
        /// </summary>
        public static string InstallerLanguage => ReadSetting("InstallerLanguage");

        /// <summary>
        /// Per-user location that Save switches to when the data folder refuses both kinds of
        /// write.
        /// </summary>
        private static string FallbackConfigPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Calvomex", "WoTModManager", "Calvomex.WoTModManager.config");

        private static string ResolveDataDirectory()
        {
            // A non-blank registry value wins; otherwise the folder is Calvomex\WoTModManager
            // under the common application-data folder.
            return ReadSetting("DataDir") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "Calvomex", "WoTModManager");
        }

        private static string ReadSetting(string name)
        {
            try
            {
                var subKey = @"Software\Calvomex\WoTModManager";
                // The current user is checked before the local machine, so a per-user value
                // overrides a machine-wide one; blank values are skipped and any registry error
                // ends in null, which callers treat as unset.
                foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                {
                    using (var key = root.OpenSubKey(subKey))
                    {
                        var value = key?.GetValue(name) as string;
                        if (!string.IsNullOrWhiteSpace(value))
                            return value;
                    }
                }
            }
            catch { }
            return null;
        }

        public void Load()
        {
            try
            {
                Directory.CreateDirectory(DataDirectory);

                var primary = ConfigPath;
                var fallback = FallbackConfigPath;
                // A file here exists because an earlier Save fell back to it, so it is newer than
                // anything in the data folder and becomes the current path.
                if (File.Exists(fallback))
                {
                    ConfigPath = fallback;
                    UsingFallbackLocation = true;
                    Logger.Info("Settings read from the per-user folder: " + fallback);
                }

                // Restoring only when the file is missing; the following check then reads the
                // restored copy.
                if (!File.Exists(ConfigPath))
                {
                    Logger.Info("No settings file at " + ConfigPath);
                    TryRestoreFromSpare();
                }

                if (File.Exists(ConfigPath))
                {
                    var serializer = new XmlSerializer(typeof(AppConfig));
                    using (var stream = File.OpenRead(ConfigPath))
                        Config = (AppConfig)serializer.Deserialize(stream);
                    // Set only after deserialization succeeds; RefreshSpare relies on it.
                    LoadedFromDisk = true;
                    MigrateAccent();
                }
                else
                    Logger.Info("Starting with default settings - nothing to read and nothing to restore");

                CleanStaleTempFiles();

                // Runs after a successful read, so the primary file is rewritten from the loaded
                // Config and not from defaults.
                if (UsingFallbackLocation)
                    TryReturnToPrimary(primary, fallback);
            }
            catch (Exception ex)
            {
                // Any failure, malformed XML included, leaves default settings; ConfigPath may
                // still point at the fallback.
                Logger.Error("Failed to load configuration, falling back to defaults", ex);
                Config = new AppConfig();
            }
        }

        private void MigrateAccent()
        {
            // The old flag is cleared once converted, so this runs only once; the change reaches
            // disk with the next write, not here.
            if (!Config.Options.UseSystemAccent)
                return;
            Config.Options.AccentChoice = "System";
            Config.Options.UseSystemAccent = false;
            Logger.Info("Accent setting migrated: the Windows accent tick is now a choice");
        }

        private void TryReturnToPrimary(string primary, string fallback)
        {
            // On failure ConfigPath goes back to the fallback so later Saves keep writing where
            // the settings actually are.
            var held = ConfigPath;
            ConfigPath = primary;
            if (TryAtomicSave(primary) || TryDirectSave(primary))
            {
                UsingFallbackLocation = false;
                // The fallback is deleted only after the primary write succeeded, so a copy exists
                // at every step.
                TryDelete(fallback);
                Logger.Info("Data folder is writable again; settings moved back to " + primary);
            }
            else
                ConfigPath = held;
        }

        private void CleanStaleTempFiles()
        {
            try
            {
                // Both paths are checked because ConfigPath may be the fallback; when they are
                // equal the second pass finds nothing.
                foreach (var path in new[] { ConfigPath,
                                             Path.Combine(DataDirectory, "Calvomex.WoTModManager.config") })
                {
                    var tmp = path + ".tmp";
                    if (File.Exists(tmp))
                    {
                        File.Delete(tmp);
                        Logger.Info("Removed a leftover settings temp file: " + tmp);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not remove leftover settings temp files", ex);
            }
        }

        /// <summary>
        /// The spare sits beside whichever path is current, fallback included.
        /// </summary>
        private string SparePath => ConfigPath + ".bak";
        public bool LoadedFromDisk { get; private set; }

        private void TryRestoreFromSpare()
        {
            try
            {
                var spare = SparePath;
                if (!File.Exists(spare))
                    return;
                // The spare is deserialized only as a validity check; an unreadable spare throws
                // and nothing is copied.
                var serializer = new XmlSerializer(typeof(AppConfig));
                using (var stream = File.OpenRead(spare))
                    serializer.Deserialize(stream);
                File.Copy(spare, ConfigPath, true);
                Logger.Info("Settings file was gone; restored from the spare copy: " + spare);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not restore the settings from the spare copy", ex);
            }
        }

        private void RefreshSpare()
        {
            try
            {
                // When Load failed (say, malformed XML) the spare is left untouched, so it keeps
                // the last good copy instead of the broken file.
                if (!LoadedFromDisk || !File.Exists(ConfigPath))
                    return;
                File.Copy(ConfigPath, SparePath, true);
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not refresh the spare settings copy: " + ex.Message);
            }
        }

        public void Save()
        {
            // Copied before writing, so the spare holds the previous contents of the file.
            RefreshSpare();

            if (TryAtomicSave(ConfigPath))
            {
                SaveIsBroken = false;
                return;
            }

            if (TryDirectSave(ConfigPath))
            {
                SaveIsBroken = false;
                Logger.Info("Settings saved without the atomic swap (folder refused it): " + ConfigPath);
                return;
            }

            var fallback = FallbackConfigPath;
            // Skipped when already on the fallback, since both writes to that path have just
            // failed.
            if (!ConfigPath.Equals(fallback, StringComparison.OrdinalIgnoreCase)
                && (TryAtomicSave(fallback) || TryDirectSave(fallback)))
            {
                Logger.Info("Settings folder is not writable; settings moved to " + fallback);
                ConfigPath = fallback;
                UsingFallbackLocation = true;
                SaveIsBroken = false;
                return;
            }

            // Callers can read SaveIsBroken to warn that changes will not survive exit.
            SaveIsBroken = true;
            Logger.Error("Settings could not be saved to any location; changes will be lost on exit",
                         new IOException("No writable settings location: " + ConfigPath + " / " + fallback));
        }

        private bool TryAtomicSave(string path)
        {
            // The temp file lives in the same folder, keeping Replace and Move on one volume.
            var tmp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var serializer = new XmlSerializer(typeof(AppConfig));
                using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(stream, Config);
                    // Flushing to disk before the swap keeps a partially written temp file from
                    // replacing the good one.
                    stream.Flush(true);
                }
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Atomic settings save failed for " + path, ex);
                // Removes the half-written temp so it does not linger.
                TryDelete(tmp);
                return false;
            }
        }

        private bool TryDirectSave(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var serializer = new XmlSerializer(typeof(AppConfig));
                // FileMode.Create truncates the target before writing, so an interruption can
                // leave a partial file; the .bak spare covers that case.
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(stream, Config);
                    stream.Flush(true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Direct settings save failed for " + path, ex);
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Best effort: any error is ignored and the file stays.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }
    }
}
