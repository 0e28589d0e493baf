using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Calvomex.ModManager.Services.Catalog;

public class CatalogLoc
{
	public string Lang { get; set; }
	public string Name { get; set; }
	public string Description { get; set; }
}

public class CatalogPackage
{
	public string File { get; set; }
	public int SizeKb { get; set; }
	public string UnpackTo { get; set; }
	public string Preserve { get; set; }
	public string PreserveAs { get; set; }
	public List<string> Requires { get; } = new List<string>();
	public List<string> Excludes { get; } = new List<string>();
	public List<List<string>> RequiresAny { get; } = new List<List<string>>();
	public string Choice { get; set; }
	public int? Order { get; set; }
	public string Language { get; set; }

	/// <summary>
	/// Excludes alone makes a package conditional, yet it still ships on its own (see
	/// ShipsOnItsOwn).
	/// </summary>
	public bool IsConditional => Requires.Count > 0 || Excludes.Count > 0 || RequiresAny.Count > 0;

	public bool ShipsOnItsOwn => Requires.Count == 0 && RequiresAny.Count == 0;

	/// <summary>
	/// Language is checked first, so a package for another language never matches, even with a null
	/// selection. A null selection skips all id conditions. Otherwise every Requires id must be
	/// selected and no Excludes id may be. Each RequiresAny group needs at least one selected id,
	/// so an empty group never matches, while an empty RequiresAny list always does.
	/// </summary>
	public bool Matches(ISet<string> selectedIds)
	{
		if (!MatchesLanguage())
		{
			return false;
		}

		if (selectedIds == null)
		{
			return true;
		}

		if (!Requires.All(selectedIds.Contains))
		{
			return false;
		}

		if (Excludes.Any(selectedIds.Contains))
		{
			return false;
		}

		return RequiresAny.All(group => group.Any(selectedIds.Contains));
	}

	public bool MatchesLanguage()
	{
		// An empty Language matches every UI language. Otherwise it is compared case-insensitively
		// with the current short code.
		return string.IsNullOrEmpty(Language) ||
			Language.Equals(LocalizationService.ShortCodeFor(LocalizationService.CurrentCode), StringComparison.OrdinalIgnoreCase);
	}
}

public class CatalogAction
{
	public const int DefaultOrder = 100;

	// Action types that patch a file's content
	private static readonly HashSet<string> PatchTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"ReplaceText", "InsertFragment", "XPathSet", "DeleteLine", "DeleteRange", "ApplyDiff", "JsonSet"
	};

	public string Type { get; set; }
	public string Target { get; set; }
	public string Path { get; set; }
	public string Value { get; set; }
	public string Scope { get; set; }
	public string Expect { get; set; }
	public string ExpectFiles { get; set; }
	public string Reason { get; set; }
	public int Order { get; set; } = DefaultOrder;
	public string Eol { get; set; }
	public List<string> RequiresAny { get; } = new List<string>();
	public List<string> ExcludesAny { get; } = new List<string>();

	public bool Regex { get; set; }
	public string Match { get; set; }
	public string Anchor { get; set; }

	public string Where { get; set; }
	public string Text { get; set; }
	public string Select { get; set; }
	public bool Inner { get; set; } = true;
	public List<string> AttributeNames { get; } = new List<string>();

	public string If { get; set; }
	public string From { get; set; }
	public string To { get; set; }
	public bool All { get; set; }

	public string Diff { get; set; }

	public string Image { get; set; }

	public string Base { get; set; }
	public string BaseFrom { get; set; }
	public int BaseOrder { get; set; } = -1;

	// True for the action types that patch a file's content
	public bool IsPatch()
	{
		// Case-insensitive through the set's comparer, so "replacetext" counts as a patch.
		return Type != null && PatchTypes.Contains(Type);
	}

	// A key built from the fields that decide what the action does and where
	public string Fingerprint()
	{
		// Changing the field list or its order changes every fingerprint, and with it every
		// InstallFingerprint. Actions that differ only in RequiresAny, AttributeNames, All or
		// BaseOrder get the same key.
		return string.Join(">", new[]
		{
			Type ?? "", Target ?? "", Path ?? "", Value ?? "", Scope ?? "", Expect ?? "", ExpectFiles ?? "", Reason ?? "",
			Order.ToString(CultureInfo.InvariantCulture), Eol ?? "", Regex ? "1" : "0",
			Match ?? "", Anchor ?? "", Where ?? "", Text ?? "", Select ?? "", If ?? "", From ?? "", To ?? "",
			Inner ? "1" : "0", Diff ?? "", Base ?? "", BaseFrom ?? "", Image ?? "",
			string.Join("|", ExcludesAny)
		});
	}

	// Groups actions that write to the same target
	public string TargetKey()
	{
		var type = Type ?? "";
		var target = Target ?? "";
		if (IsPatch())
		{
			// Scope defaults to "Mods", and the target is lowercased with forward slashes.
			// "Res\A.xml" with no scope and "res/a.xml" with scope "Mods" both give
			// "Patch>Mods>res/a.xml". Path does not take part.
			return "Patch>" + (string.IsNullOrEmpty(Scope) ? "Mods" : Scope) + ">" + target.Replace('\\', '/').ToLowerInvariant();
		}

		// XmlSet on EngineConfig shares one key whatever its path
		if (type.Equals("XmlSet", StringComparison.OrdinalIgnoreCase) && target.Equals("EngineConfig", StringComparison.OrdinalIgnoreCase))
		{
			return type + ">" + target;
		}

		// Non-patch keys keep their original case, e.g. "XmlSet>Settings>a/b".
		return type + ">" + target + ">" + (Path ?? "");
	}
}

public class CatalogMod
{
	public string Id { get; set; }
	public string Legacy { get; set; }
	public string Author { get; set; }
	public int SizeKb { get; set; }
	public string File { get; set; }
	public string Preview { get; set; }
	public string AuthorUrl { get; set; }
	public string UnpackTo { get; set; }
	public string Movie { get; set; }
	public string Audio { get; set; }
	public string DisabledReason { get; set; }
	public string DisabledReasonPl { get; set; }
	public string VersionFile { get; set; } = "";
	public List<string> KeepExisting { get; } = new List<string>();
	public bool Enabled { get; set; } = true;
	public bool RequireRadio { get; set; }
	public bool New { get; set; }
	public int InstallOrder { get; set; } = int.MaxValue;
	public string NewSince { get; set; } = "";
	public bool? Radio { get; set; }
	public int? FileOrder { get; set; }
	public bool RequireChild { get; set; }
	public bool DontInheritCheck { get; set; }
	public bool CheckableAlone { get; set; }
	public bool SelectionContainer { get; set; }
	public bool AffectsPackages { get; set; }
	public List<string> Previews { get; } = new List<string>();
	public List<CatalogLoc> Locs { get; } = new List<CatalogLoc>();
	public List<CatalogPackage> Packages { get; } = new List<CatalogPackage>();
	public List<CatalogAction> Actions { get; } = new List<CatalogAction>();
	public List<CatalogMod> Children { get; } = new List<CatalogMod>();

	private static IEnumerable<CatalogPackage> InClassicOrder(List<CatalogPackage> packages)
	{
		// Sorts by Order only when every package has one. Otherwise declaration order is kept.
		// OrderBy is stable, so equal Orders also keep declaration order. The own package takes
		// FileOrder, so a mod File without FileOrder disables sorting for all of its packages.
		return packages.Count < 2 || packages.Any(package => !package.Order.HasValue)
			? packages
			: packages.OrderBy(package => package.Order.Value);
	}

	private CatalogPackage OwnPackage()
	{
		// Built anew on each call with no language or conditions, so it always matches.
		return new CatalogPackage
		{
			File = File,
			SizeKb = SizeKb,
			UnpackTo = UnpackTo,
			Order = FileOrder
		};
	}

	// Every package the mod could install, regardless of the current selection
	public IEnumerable<CatalogPackage> AllPackages()
	{
		var all = new List<CatalogPackage>();
		if (!string.IsNullOrEmpty(File))
		{
			all.Add(OwnPackage());
		}

		all.AddRange(Packages);
		return InClassicOrder(all);
	}

	public IEnumerable<CatalogPackage> EffectivePackages(ISet<string> selectedIds)
	{
		var list = new List<CatalogPackage>();
		if (!string.IsNullOrEmpty(File))
		{
			list.Add(OwnPackage());
		}

		var usedChoices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var package in Packages)
		{
			if (!package.Matches(selectedIds))
			{
				continue;
			}

			// Deduplication happens in declaration order, before InClassicOrder. Choice values
			// compare case-insensitively.
			if (!string.IsNullOrEmpty(package.Choice))
			{
				// First package wins for a given choice value - a catalog can repeat the same choice across entries.
				if (usedChoices.Contains(package.Choice))
				{
					continue;
				}

				usedChoices.Add(package.Choice);
			}

			list.Add(package);
		}

		return InClassicOrder(list);
	}

	// Choices offered by packages of which none matches the current selection
	public IEnumerable<string> MissingPackageChoices(ISet<string> selectedIds)
	{
		// Matches includes the language check, so a choice offered only for another UI language is
		// reported as missing.
		return Packages
			.Where(p => !string.IsNullOrEmpty(p.Choice))
			.Select(p => p.Choice)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Where(choice => !Packages.Any(p =>
				string.Equals(p.Choice, choice, StringComparison.OrdinalIgnoreCase) && p.Matches(selectedIds)));
	}

	private static string PackageReference(CatalogPackage package)
	{
		return (package.File ?? "") + ">" + (package.UnpackTo ?? "");
	}

	// The mod's own file when it is the only package, otherwise every package reference
	public string AllPackageKey()
	{
		// A File "a.zip" alone gives "a.zip". Adding a package "b.zip" unpacked to "mods" gives
		// "a.zip>|b.zip>mods" when unsorted.
		var all = AllPackages().ToList();
		return all.Count == 1 && Packages.Count == 0
			? File ?? ""
			: string.Join("|", all.Select(PackageReference));
	}

	public string PackageFingerprint(ISet<string> selectedIds)
	{
		// With no Packages the selection is irrelevant and the result is File, or empty.
		return Packages.Count == 0
			? File ?? ""
			: string.Join("|", EffectivePackages(selectedIds).Select(PackageReference));
	}

	// Includes Actions as well, not just Packages/File - two mods selecting the same packages still install
	// differently once an action differs.
	public string InstallFingerprint(ISet<string> selectedIds)
	{
		var packages = PackageFingerprint(selectedIds);
		if (Actions.Count == 0)
		{
			return packages;
		}

		var actions = "actions:" + string.Join("|", Actions.Select(action => action.Fingerprint()));
		// Gives "packages#actions:…", or only the actions part when there are no packages at all.
		return string.IsNullOrEmpty(packages) ? actions : packages + "#" + actions;
	}
}

public class CatalogGroup
{
	public string Id { get; set; }
	public bool Exclusive { get; set; }
	public bool Enabled { get; set; } = true;
	public List<CatalogLoc> Locs { get; } = new List<CatalogLoc>();
	public List<CatalogMod> Mods { get; } = new List<CatalogMod>();
}

public class CatalogCategory
{
	public string Id { get; set; }
	public string Icon { get; set; }
	public bool DesktopShortcut { get; set; }
	public bool Enabled { get; set; } = true;
	public List<CatalogLoc> Locs { get; } = new List<CatalogLoc>();
	public List<CatalogGroup> Groups { get; } = new List<CatalogGroup>();
}

public class CatalogConflictRule
{
	public string When { get; set; }
	public string Drop { get; set; }
	public string Source { get; set; }
	public string Note { get; set; }
	public bool Enabled { get; set; } = true;
	public ExprNode Condition { get; set; }
}

public class CatalogUpdateEntry
{
	public string Date { get; set; }
	public string Title { get; set; }
	public List<string> Items { get; } = new List<string>();
}
