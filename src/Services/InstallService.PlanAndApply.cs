/*
 * Works out which catalog mods in a game client folder need reinstalling, and applies a chosen set
 * of mods to that folder. PlanUpdates reads the install record, drops ids whose files have
 * vanished, and asks InstallReason about each active mod in install order. The implicit mod is
 * checked last and, when behind, placed first in the result. Apply runs one install pass while
 * holding a per-folder lock, restarts apps it closed, then clears patch work and releases the
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Calvomex.ModManager.Services.Archives;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Services;

/// <summary>Installs, updates and removes mods in a game client folder.</summary>
public partial class InstallService
{
    /// <summary>
    /// The returned list is only meaningful when complete is true; an unreadable record, an empty
    /// manifest or an exception leave complete false.
    /// </summary>
    public List<CatalogMod> PlanUpdates(string clientPath, out bool complete, out bool anyInstalled,
                                         out bool packagesBehind, out List<CatalogMod> handChanged)
    {
        handChanged = [];
        complete = false;
        anyInstalled = false;
        packagesBehind = false;
        var changed = new List<CatalogMod>();
        // A missing or empty path counts as a finished check with nothing behind.
        if (string.IsNullOrEmpty(clientPath) || !Directory.Exists(clientPath))
        { complete = true; return changed; }

        try
        {
            var state = ReadState(clientPath);
            if (!state.Ok) return changed;           // can't trust the record -> don't guess

            var installed = state.Installed;
            if (installed.Count == 0) { complete = true; return changed; }

            // Mods whose files have vanished are left out so they are not planned for reinstall.
            var vanished = new HashSet<string>(VanishedIds(clientPath), StringComparer.OrdinalIgnoreCase);
            installed = installed.Where(id => !vanished.Contains(id)).ToList();
            if (installed.Count == 0) { complete = true; return changed; }

            // Reserved ids do not count toward anyInstalled.
            anyInstalled = installed.Any(id => !IsReservedId(id));
            var installedSet = new HashSet<string>(installed, StringComparer.OrdinalIgnoreCase);
            var selectedIds = new HashSet<string>(InstalledSelectionIds(clientPath), StringComparer.OrdinalIgnoreCase);
            var manifest = LoadManifest(clientPath);
            if (manifest.Count == 0) return changed;

            var allMods = _catalog.Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods)
                .SelectMany(FlattenCatalogMod).ToList();

            // Active means installed, or a catalog mod with a selected descendant, such as a
            // parent whose child option is selected.
            var activeIds = new HashSet<string>(installedSet, StringComparer.OrdinalIgnoreCase);
            foreach (var mod in allMods.Where(mod => HasSelectedDescendant(mod, selectedIds)))
                activeIds.Add(mod.Id);
            var blockedIds = BlockedIds();

            // One dictionary is shared by every InstallReason call below, including the implicit
            // mod's call.
            var restoreGate = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Delete keys come from active, unblocked mods, plus the implicit mod when anything is
            // selected.
            var deleteRunMods = LiveDeleteKeys(allMods.Where(mod => activeIds.Contains(mod.Id) && !blockedIds.Contains(mod.Id))
                .Concat(selectedIds.Count > 0 ? new[] { ImplicitMod() } : Array.Empty<CatalogMod>()), selectedIds);
            var liveConfigs = CheckConfigDrift(clientPath);
            // The version folder is only looked up when some config has drifted.
            var driftVersion = liveConfigs.Count > 0 ? DetectVersionFolder(clientPath) : null;
            // Drifted keys under "Patch>Mods>" are turned into concrete patch paths for
            // InstallReason to compare against.
            var livePatches = new HashSet<string>(liveConfigs
                    .Where(key => key.StartsWith("Patch>Mods>", StringComparison.OrdinalIgnoreCase))
                    .Select(key => ConcretePatchPathOf(clientPath, key.Substring("Patch>Mods>".Length), driftVersion)),
                StringComparer.OrdinalIgnoreCase);
            // Mods with neither packages nor actions have nothing to reinstall and are skipped.
            foreach (var mod in allMods
                         .Where(mod => activeIds.Contains(mod.Id) && !blockedIds.Contains(mod.Id)
                                                                  && (mod.AllPackages().Any() || mod.Actions.Count > 0))
                         .OrderBy(mod => mod.InstallOrder))
            {
                var reason = InstallReason(mod, manifest, selectedIds, clientPath, false, false, false,
                    liveConfigs, livePatches, restoreGate, deleteRunMods);
                // Mods whose hand changes are kept go to handChanged and never into the update
                // list.
                if (KeepsHandChange(mod, reason))
                    handChanged.Add(mod);
                else if (reason != null)
                {
                    changed.Add(mod);
                    if (reason.StartsWith(PackageChangedReason, StringComparison.Ordinal)) packagesBehind = true;
                }
            }

            var implicitMod = ImplicitMod();
            if (implicitMod != null && selectedIds.Count > 0)
            {
                var selectedPackages = implicitMod.EffectivePackages(selectedIds).ToList();
                var implicitInstalled = manifest.TryGetValue(ImplicitId, out var implicitEntry) && implicitEntry.Files.Count > 0;
                // The implicit mod is still checked when nothing is selected for it but its
                // manifest entry has files, so leftovers are noticed.
                if ((selectedPackages.Count > 0 || implicitMod.Actions.Count > 0) || implicitInstalled)
                {
                    var reason = InstallReason(implicitMod, manifest, selectedIds, clientPath, false, false, false,
                       liveConfigs, livePatches, restoreGate, deleteRunMods);
                    if (reason != null)
                    {
                        // Its size is the sum of the selected package sizes only.
                        implicitMod.SizeKb = selectedPackages.Sum(package => package.SizeKb);
                        changed.Insert(0, implicitMod);
                        if (reason.StartsWith(PackageChangedReason, StringComparison.Ordinal)) packagesBehind = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On any failure an empty list is returned with complete still false.
            Logger.Warn("Could not work out which mods are behind: " + ex.Message);
            return [];
        }

        complete = true;
        return changed;
    }

    public InstallResult Apply(string clientPath, ICollection<string> desiredIds, bool cleanInstall,
                               Action<InstallProgress> report, Func<bool>? canceled = null,
                               bool forceReinstall = false, bool cleanConfigs = false,
                               Func<IList<RunningApps.RunningApp>, RunningAppChoice>? askRunningApps = null)
    {
        // Only one operation may change a client folder at a time; a second one is
        // refused and nothing is touched.
        if (!BeginClientOperation(clientPath))
            return new InstallResult
            {
                Errors = { "Another operation is still changing the mods in " + clientPath + " - nothing was installed" }
            };
        try
        {
            var result = ApplyOnce(clientPath, desiredIds, cleanInstall, report, canceled, forceReinstall,
                cleanConfigs, askRunningApps);
            // Apps closed for the update are restarted only when ApplyOnce returns; the finally
            // block runs either way.
            foreach (var name in result.ClosedForUpdate) RunningApps.StartAgain(name);
            return result;
        }
        finally
        {
            // Patch work is dropped before the folder lock is released.
            DropPatchWork(clientPath);
            EndClientOperation(clientPath);
        }
    }
}
