/*
 * Describes one installable mod and turns it into the packages to unpack. A mod may carry a file
 * of its own (File, SizeKb, UnpackTo, FileOrder), which becomes a synthetic CatalogPackage placed
 * ahead of its extra Packages. AllPackages lists every package. EffectivePackages keeps only those
 * whose Matches accepts the selected ids, and only the first match in each Choice slot. The
 * fingerprint methods join package references and action fingerprints into strings that change
 * whenever what would be installed changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Calvomex.ModManager.Services.Catalog;
public class CatalogMod
{
    public string Id { get; set; } = string.Empty;
    public string? Legacy { get; set; }
    public string? Author { get; set; }
    public int SizeKb { get; set; } = 0;
    public string? File { get; set; }
    public string? Preview { get; set; }
    public List<string> Previews { get; } = new List<string>();
    public string? AuthorUrl { get; set; }
    public string? UnpackTo { get; set; }
    public bool RequireRadio { get; set; } = false;
    public int? FileOrder { get; set; }
    public bool RequireChild { get; set; } = false;
    public bool DontInheritCheck { get; set; } = false;
    public bool CheckableAlone { get; set; } = false;
    public bool SelectionContainer { get; set; } = false;
    public bool AffectsPackages { get; set; } = false;
    /// <summary>
    /// Sorts by Order only when there are two or more packages and every one has an Order;
    /// otherwise declared order stands. Example: orders 2,1 are swapped, but 2,null stays as is.
    /// OrderBy is stable, so equal orders keep their declared sequence.
    /// </summary>
    private static IEnumerable<CatalogPackage> InClassicOrder(List<CatalogPackage> packages)
    {
        return packages.Count >= 2 && !packages.Any(package => !package.Order.HasValue)
            ? packages.OrderBy(package => package.Order!.Value)
            : (IEnumerable<CatalogPackage>)packages;
    }
    /// <summary>
    /// A fresh package on each call, setting only File, SizeKb, UnpackTo and Order from the mod's
    /// own fields.
    /// </summary>
    private CatalogPackage OwnPackage()
    {
        return new CatalogPackage
        {
            File = File,
            SizeKb = SizeKb,
            UnpackTo = UnpackTo,
            Order = FileOrder
        };
    }
    public IEnumerable<CatalogPackage> AllPackages()
    {
        List<CatalogPackage> packages = new List<CatalogPackage>();
        // The own file is added only when File is non-empty, and first, so it leads unless
        // InClassicOrder sorts.
        if (!string.IsNullOrEmpty(File))
        {
            packages.Add(OwnPackage());
        }
        packages.AddRange(Packages);
        return InClassicOrder(packages);
    }
    public List<CatalogPackage> Packages { get; } = new List<CatalogPackage>();
    /// <summary>
    /// The mod's own file is included without any Matches check. Example: packages A (slot "skin",
    /// no match), B (slot "skin", match) and C (slot "SKIN", match) yield only B.
    /// </summary>
    public IEnumerable<CatalogPackage> EffectivePackages(ISet<string> selectedIds)
    {
        List<CatalogPackage> packages = new List<CatalogPackage>();
        if (!string.IsNullOrEmpty(File))
        {
            packages.Add(OwnPackage());
        }
        HashSet<string> chosenSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (CatalogPackage package in Packages)
        {
            if (!package.Matches(selectedIds))
            {
                continue;
            }
            // HashSet.Add returns false when the slot (compared ignoring case) is already taken.
            // Packages without a Choice are never deduplicated.
            if (!string.IsNullOrEmpty(package.Choice) && !chosenSlots.Add(package.Choice!))
            {
                continue;
            }
            packages.Add(package);
        }
        return InClassicOrder(packages);
    }
    /// <summary>
    /// Yields each distinct Choice slot, ignoring case, where no package in that slot matches the
    /// selection. The result is empty when every slot is covered or no package has a Choice. The
    /// query is lazy, so it reads selectedIds when enumerated.
    /// </summary>
    public IEnumerable<string> MissingPackageChoices(ISet<string> selectedIds)
    {
        return Packages
            .Where(p => !string.IsNullOrEmpty(p.Choice))
            .Select(p => p.Choice!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(choice => !Packages.Any(p => string.Equals(p.Choice, choice, StringComparison.OrdinalIgnoreCase)
                && p.Matches(selectedIds)));
    }
    public string? Movie { get; set; }
    public string? Audio { get; set; }
    public string? DisabledReason { get; set; }
    public string? DisabledReasonPl { get; set; }
    public Dictionary<string, string> DisabledReasons { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public bool New { get; set; }
    public long? Installs { get; set; } = null;
    public bool? Radio { get; set; } = null;
    /// <summary>
    /// Example: File "a.zip" with UnpackTo null gives "a.zip&gt;".
    /// </summary>
    private static string PackageReference(CatalogPackage package)
    {
        return (package.File ?? string.Empty) + ">" + (package.UnpackTo ?? string.Empty);
    }
    /// <summary>
    /// A mod with only its own file gives bare File. Otherwise the result is every reference joined
    /// by "|", in InClassicOrder order. With neither File nor Packages, the join is over nothing
    /// and gives "".
    /// </summary>
    public string AllPackageKey()
    {
        List<CatalogPackage> packages = AllPackages().ToList();
        return packages.Count == 1 && Packages.Count == 0 ? File ?? string.Empty
            : string.Join("|", packages.Select(PackageReference));
    }
    /// <summary>
    /// Unlike AllPackageKey, the bare-File form is chosen whenever Packages is empty, and the other
    /// form covers only packages effective for this selection.
    /// </summary>
    public string PackageFingerprint(ISet<string> selectedIds)
    {
        return Packages.Count == 0 ? File ?? string.Empty
            : string.Join("|", EffectivePackages(selectedIds).Select(PackageReference));
    }
    public List<CatalogAction> Actions { get; } = new List<CatalogAction>();
    public List<CatalogFont> Fonts { get; } = new List<CatalogFont>();
    /// <summary>
    /// Example: File "a.zip" with no Packages and one action whose fingerprint is "x" gives
    /// "a.zip#actions:x". Without a package part it gives "actions:x".
    /// </summary>
    public string InstallFingerprint(ISet<string> selectedIds)
    {
        string packages = PackageFingerprint(selectedIds);
        if (Actions.Count == 0)
        {
            return packages;
        }
        string actions = "actions:" + string.Join("|", Actions.Select(action => action.Fingerprint()));
        return string.IsNullOrEmpty(packages) ? actions : packages + "#" + actions;
    }
    public string VersionFile { get; set; } = string.Empty;
    public List<string> KeepExisting { get; } = new List<string>();
    public bool Enabled { get; set; } = true;
    public int InstallOrder { get; set; } = int.MaxValue;
    public string NewSince { get; set; } = string.Empty;
    public List<CatalogLoc> Locs { get; } = new List<CatalogLoc>();
    public List<CatalogMod> Children { get; } = new List<CatalogMod>();
    /// <summary>
    /// In the active set and with a package or an action to lay down; a mod that only groups
    /// others has nothing to install.
    /// </summary>
    public bool RunsWhenActive(ISet<string> activeIds)
    {
        // AllPackages counts Packages regardless of their conditions, so a mod whose conditional
        // packages match nothing still counts here.
        return activeIds.Contains(Id) && (AllPackages().Any() || Actions.Count > 0);
    }
}
