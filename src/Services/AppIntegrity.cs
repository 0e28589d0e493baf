using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Checks whether the app's referenced libraries can be loaded, and tells a library that Windows
    /// refused to load apart from one that is missing or broken.
    /// </summary>
    public static class AppIntegrity
    {
        /// <summary>Libraries only some packages need: a failed load is logged, not reported as missing.</summary>
        private static readonly HashSet<string> NeededBySomePackages = new(StringComparer.OrdinalIgnoreCase) { "SharpCompress" };

        private static bool _optionalProblemLogged;

        /// <summary>
        /// Names of the app's references that cannot be loaded. References that Windows refused to load
        /// are added to <paramref name="stoppedByWindows"/> instead, when it is given.
        /// </summary>
        public static List<string> MissingLibraries(Assembly? root = null, ICollection<string>? stoppedByWindows = null)
        {
            var missing = new List<string>();
            // Falls back to the executing assembly when there is no entry assembly, as under some
            // hosts.
            foreach (var name in (root ?? Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetReferencedAssemblies())
            {
                // Optional libraries are never put in either list, whatever their load result.
                if (NeededBySomePackages.Contains(name.Name))
                {
                    LogIfNotLoadable(name);
                    continue;
                }
                try
                {
                    Assembly.Load(name);
                }
                catch (FileLoadException exception) when (stoppedByWindows is not null && IsStoppedByWindows(exception))
                {
                    stoppedByWindows.Add(name.Name);
                }
                catch (Exception exception) when (exception is FileNotFoundException or FileLoadException or BadImageFormatException)
                {
                    missing.Add(name.Name);
                }
            }
            return missing;
        }

        /// <summary>Logs at most once per run that an optional library cannot be loaded.</summary>
        private static void LogIfNotLoadable(AssemblyName name)
        {
            // The flag is set only on failure, so a successful load is tried again on each call
            // until one fails.
            if (_optionalProblemLogged)
            {
                return;
            }
            try
            {
                Assembly.Load(name);
            }
            catch (FileLoadException exception) when (IsStoppedByWindows(exception))
            {
                _optionalProblemLogged = true;
                Logger.Warn($"Smart App Control in Windows did not let {name.Name} load - only a rar package, or a zip or 7z the usual readers cannot take, needs it");
            }
            catch (Exception exception) when (exception is FileNotFoundException or FileLoadException or BadImageFormatException)
            {
                _optionalProblemLogged = true;
                Logger.Warn($"{name.Name} cannot be loaded ({exception.GetType().Name}) - only a rar package, or a zip or 7z the usual readers cannot take, needs it");
            }
        }

        /// <summary>Whether the exception, or one it wraps, is a load that Windows' code integrity policy refused.</summary>
        public static bool IsBlockedLibrary(Exception exception)
        {
            for (Exception? current = exception; current is not null; current = current.InnerException)
            {
                if (current is FileLoadException load && IsStoppedByWindows(load))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The check is on the HResult only, not on the message text.
        /// </summary>
        private static bool IsStoppedByWindows(FileLoadException exception) => exception.HResult == unchecked((int)0x800711C7);

        /// <summary>Whether the exception, or one it wraps, names an assembly that could not be loaded.</summary>
        public static bool IsMissingLibrary(Exception exception)
        {
            for (Exception? current = exception; current is not null; current = current.InnerException)
            {
                string? file = (current as FileNotFoundException)?.FileName
                    ?? (current as FileLoadException)?.FileName
                    ?? (current as BadImageFormatException)?.FileName;
                // Only a full assembly display name holds a public key token, so a plain file path
                // does not count as a missing library.
                if (!string.IsNullOrEmpty(file) && file!.IndexOf("PublicKeyToken=", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
