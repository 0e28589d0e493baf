/*
 * Defines the catalog's data shapes: localized texts, downloadable packages with selection
 * conditions, and file actions. A package decides whether it applies through Matches. Matches
 * checks the package language against the current UI language first, then checks its Requires,
 * Excludes and RequiresAny lists against a set of selected ids. An action reports whether it
 * patches file content. It also builds two string keys: a fingerprint from its behaviour fields,
 * and a target key that groups actions writing to the same place.
 */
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
	/// True when any of the three condition lists has entries; a package with only Excludes still
	/// counts as conditional.
	/// </summary>
	public bool IsConditional => Requires.Count > 0 || Excludes.Count > 0 || RequiresAny.Count > 0;

	/// <summary>
	/// Excludes is ignored here, so a package whose only condition is Excludes still ships on its
	/// own.
	/// </summary>
	public bool ShipsOnItsOwn => Requires.Count == 0 && RequiresAny.Count == 0;

	/// <summary>
	/// Example: Requires [a], Excludes [b], RequiresAny [[c, d]]. The selection {a, d} matches, but
	/// {a, b, d} fails on b. Empty lists always pass, because All over an empty list is true.
	/// </summary>
	public bool Matches(ISet<string> selectedIds)
	{
		if (!MatchesLanguage())
		{
			return false;
		}

		// A null selection skips every id check, so only the language decides.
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

	/// <summary>
	/// A null or empty Language matches any UI language; otherwise Language must equal the short
	/// code of the current language, ignoring case.
	/// </summary>
	public bool MatchesLanguage()
	{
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
	/// <summary>
	/// -1 is the default when no base order is set.
	/// </summary>
	public int BaseOrder { get; set; } = -1;

	// True for the action types that patch a file's content
	public bool IsPatch()
	{
		// A null Type is never a patch; the set's comparer makes the type check case-insensitive.
		return Type != null && PatchTypes.Contains(Type);
	}

	// A key built from the fields that decide what the action does and where
	public string Fingerprint()
	{
		// Nulls become empty strings, so null and "" give the same key. Booleans become 1/0, and
		// Order is formatted with the invariant culture so the key does not vary by locale. Fields
		// left out, such as RequiresAny, AttributeNames, All and BaseOrder, do not change the key.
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
			// Every patch type shares the Patch prefix, so different patch kinds on one file land
			// in one group. Example: Scope null and Target "Res\Gui\A.xml" give
			// "Patch>Mods>res/gui/a.xml".
			return "Patch>" + (string.IsNullOrEmpty(Scope) ? "Mods" : Scope) + ">" + target.Replace('\\', '/').ToLowerInvariant();
		}

		// XmlSet on EngineConfig shares one key whatever its path
		if (type.Equals("XmlSet", StringComparison.OrdinalIgnoreCase) && target.Equals("EngineConfig", StringComparison.OrdinalIgnoreCase))
		{
			return type + ">" + target;
		}

		// Other actions keep case and include Path, so the same type and target with different
		// paths form separate groups.
		return type + ">" + target + ">" + (Path ?? "");
	}
}
