/*
 * Turns a loaded catalog into the view model's tree of category, group and mod rows, then layers
 * NEW-badge state, shared options and localized text onto that tree. BuildFromCatalog drives the
 * whole sequence. It first migrates and, on first run, baselines the badge keys kept in
 * configuration. Next it builds the rows recursively through BuildModItem and prunes keys of mods
 * that no longer exist. Last, it recomputes badges, marks shared options and applies the current
 * language. The language pass pairs catalog entries with view entries by index, so both lists must
 * keep the catalog's order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
	public partial class ModsViewModel : ObservableObject
	{
		public bool HasCatalogConflicts => _catalogInConflict;

		internal Action EditionInstall
		{
			get;
			set;
		}

		internal Action<string> EditionShowRow
		{
			get;
			set;
		}

		internal Action EditionShowUpdates
		{
			get;
			set;
		}

		internal Action EditionShowConflicts
		{
			get;
			set;
		}

		/// <summary>
		/// Builds one row and, recursively, its children. A row is unavailable when its parent
		/// context (the group, the category or an ancestor mod) is unavailable or when it is itself
		/// disabled. The exclusive default applies only to top-level rows; children receive false,
		/// so they become radio only when the catalog says so. Preview paths are rooted at the
		/// local cache, with '/' turned into the platform separator: "img/a.png" becomes
		/// cache\img\a.png on Windows.
		/// </summary>
		private ModItem BuildModItem(CatalogMod catalogMod, CatalogData catalog, bool inheritedUnavailable, bool exclusiveDefault, int depth)
		{
			List<string> previews = (from p in catalogMod.Previews
			select Path.Combine(catalog.LocalCacheDirectory, p.Replace('/', Path.DirectorySeparatorChar))).ToList();
			string badgeKey = NewBadgeKey(catalogMod);
			// A mod shows NEW only if the catalog flags it and its key is neither read nor
			// cleared, while IsCatalogNew below ignores read marks and is hidden only by clearing.
			bool wasRead = Remembers(_configuration.Config.SeenPackages, badgeKey);
			bool wasCleared = Remembers(_configuration.Config.ClearedPackages, badgeKey);
			bool unavailable = inheritedUnavailable || !catalogMod.Enabled;
			// SizeKb passes a fresh case-insensitive set to EffectivePackages, so nothing carries
			// over between mods; Installs prefers the live count and falls back to the catalog's
			// own value.
			ModItem modItem = new ModItem
			{
				Id = catalogMod.Id,
				Author = catalogMod.Author,
				SizeKb = catalogMod.EffectivePackages(new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Sum((CatalogPackage package) => package.SizeKb),
				IsNew = (catalogMod.New && !wasRead && !wasCleared),
				IsCatalogNew = (catalogMod.New && !wasCleared),
				NewSince = catalogMod.NewSince ?? string.Empty,
				Installs = (LiveCount(catalogMod.Id) ?? catalogMod.Installs),
				NewKey = badgeKey,
				IsUnavailable = unavailable,
				UnavailableReason = (unavailable ? DisabledReasonFor(catalogMod) : null),
				IsRadio = (catalogMod.Radio ?? exclusiveDefault),
				HasPayload = catalogMod.AllPackages().Any(),
				HasUnconditionalPayload = catalogMod.AllPackages().Any((CatalogPackage p) => !p.IsConditional),
				HasStandalonePayload = catalogMod.AllPackages().Any((CatalogPackage p) => p.ShipsOnItsOwn),
				HasActions = (catalogMod.Actions.Count > 0),
				IsSelectionContainer = catalogMod.SelectionContainer,
				RequireRadio = catalogMod.RequireRadio,
				RequireChild = catalogMod.RequireChild,
				DontInheritCheck = catalogMod.DontInheritCheck,
				CheckableAlone = catalogMod.CheckableAlone,
				AffectsPackages = catalogMod.AffectsPackages,
				CatalogModel = catalogMod,
				Depth = depth,
				NoPreview = (catalogMod.Previews.Count == 0),
				MoviePath = catalogMod.Movie,
				AudioPath = catalogMod.Audio,
				AuthorUrl = catalogMod.AuthorUrl
			};
			modItem.SetPreviews(previews);
			foreach (CatalogMod child in catalogMod.Children)
			{
				modItem.Children.Add(BuildModItem(child, catalog, unavailable, exclusiveDefault: false, depth + 1));
			}
			return modItem;
		}

		/// <summary>
		/// Yields a mod and then all its descendants depth-first, with each parent before its
		/// children, through nested iterators.
		/// </summary>
		private static IEnumerable<CatalogMod> FlattenCatalogMod(CatalogMod mod)
		{
			yield return mod;
			foreach (CatalogMod child in mod.Children)
			{
				foreach (CatalogMod m in FlattenCatalogMod(child))
				{
					yield return m;
				}
			}
		}

		private void BuildFromCatalog(CatalogData catalog)
		{
			// The non-short-circuit | makes both lists migrate even when the first one changed,
			// and a single save covers both.
			if (MigrateBadgeKeys(_configuration.Config.SeenPackages) | MigrateBadgeKeys(_configuration.Config.ClearedPackages))
			{
				_configuration.Save();
				Logger.Info("NEW-badge keys rewritten to mod ids: " + _configuration.Config.SeenPackages.Count + " read, " + _configuration.Config.ClearedPackages.Count + " cleared");
			}
			// A first-run flag with read marks already present is treated as a finished baseline,
			// so no further keys are added and catalog-flagged mods can still show as new.
			if (!_configuration.Config.Options.NewBaselineDone && _configuration.Config.SeenPackages.Count > 0)
			{
				_configuration.Config.Options.NewBaselineDone = true;
				_configuration.Save();
				Logger.Warn("NEW-badge baseline skipped: the flag said first run, but " + _configuration.Config.SeenPackages.Count + " mod(s) were already marked as read");
			}
			// On the first catalog every mod at every depth is marked as read, so nothing starts
			// with a NEW badge; flaggedNew counts how many would otherwise have been badged.
			if (!_configuration.Config.Options.NewBaselineDone)
			{
				int marked = 0;
				int flaggedNew = 0;
				foreach (CatalogMod mod in catalog.Categories.SelectMany((CatalogCategory c) => c.Groups).SelectMany((CatalogGroup g) => g.Mods)
					.SelectMany(FlattenCatalogMod))
				{
					string key = NewBadgeKey(mod);
					if (!Remembers(_configuration.Config.SeenPackages, key))
					{
						_configuration.Config.SeenPackages.Add(key);
						marked++;
						if (mod.New)
						{
							flaggedNew++;
						}
					}
				}
				_configuration.Config.Options.NewBaselineDone = true;
				_configuration.Save();
				Logger.Info("NEW-badge baseline recorded for the first catalog: " + marked + " package(s) marked as seen, " + flaggedNew + " of them flagged new by the catalog");
			}
			foreach (CatalogCategory category in catalog.Categories)
			{
				CategoryItem categoryItem = new CategoryItem
				{
					NameKey = category.Id,
					IconGlyph = GlyphFromHex(category.Icon),
					IconPathData = VectorIcons.Find(category.Icon),
					IconPathStroked = VectorIcons.IsStroked(category.Icon),
					IsUnavailable = !category.Enabled
				};
				foreach (CatalogGroup group in category.Groups)
				{
					// Group availability combines category and group flags and is inherited by
					// every mod built under it.
					bool unavailable = !category.Enabled || !group.Enabled;
					ModGroup modGroup = new ModGroup
					{
						PersistId = group.Id,
						IsExclusive = group.Exclusive,
						IsUnavailable = unavailable
					};
					foreach (CatalogMod mod in group.Mods)
					{
						modGroup.Mods.Add(BuildModItem(mod, catalog, unavailable, group.Exclusive, 0));
					}
					// A group whose mods are all unavailable is greyed out too; an empty group
					// keeps its own state.
					if (!modGroup.IsUnavailable && modGroup.Mods.Count > 0 && modGroup.Mods.All((ModItem m) => m.IsUnavailable))
					{
						modGroup.IsUnavailable = true;
					}
					RegisterGroup(categoryItem, modGroup);
				}
				Categories.Add(categoryItem);
				// The category badge counts NEW rows at every nesting depth, not just top-level
				// mods.
				categoryItem.Badge = categoryItem.Groups.SelectMany((ModGroup g) => g.Mods).SelectMany(Flatten)
					.Count((ModItem m) => m.IsNew);
			}
			// Stored keys are matched on the part before the first '|', so "abc|x" survives while
			// a mod with id "ABC" exists at any depth. Both RemoveAll calls run because +
			// evaluates both operands.
			HashSet<string> liveIds = new HashSet<string>(from m in catalog.Categories.SelectMany((CatalogCategory c) => c.Groups).SelectMany((CatalogGroup g) => g.Mods)
				.SelectMany(FlattenCatalogMod)
				select m.Id, StringComparer.OrdinalIgnoreCase);
			if (_configuration.Config.SeenPackages.RemoveAll((string k) => !liveIds.Contains(k.Split('|')[0])) + _configuration.Config.ClearedPackages.RemoveAll((string k) => !liveIds.Contains(k.Split('|')[0])) > 0)
			{
				_configuration.Save();
			}
			// Test mode flags up to TestNewCount rows round-robin by row index across categories.
			// With a count of 5 and categories holding 3, 1 and 2 rows, pass 0 flags A0, B0 and
			// C0, and pass 1 flags A1 and C1. The loop also stops early once a pass flags nothing.
			if (App.TestNewMods)
			{
				List<List<ModItem>> eligible = (from c in Categories
				select c.Groups.SelectMany((ModGroup g) => g.Mods).SelectMany(Flatten).ToList() into list
				where list.Count > 0
				select list).ToList();
				int flagged = 0;
				int row = 0;
				while (flagged < App.TestNewCount && eligible.Count > 0)
				{
					bool anyFlagged = false;
					foreach (List<ModItem> mods in eligible)
					{
						if (flagged >= App.TestNewCount)
						{
							break;
						}
						if (row < mods.Count)
						{
							mods[row].IsNew = true;
							mods[row].IsCatalogNew = true;
							flagged++;
							anyFlagged = true;
						}
					}
					if (!anyFlagged)
					{
						break;
					}
					row++;
				}
			}
			// MarkSharedOptions runs before the language pass, so rows already lifted into shared
			// groups still get their names and descriptions.
			RecomputeBadges();
			MarkSharedOptions();
			ApplyCatalogLanguage();
			if (App.TestMessages)
			{
				ShowTestMessages();
			}
		}

		/// <summary>
		/// Maps each required id to the mods whose own packages require it, without duplicates. An
		/// option counts as shared only if it has an id, no standalone payload and no actions, and
		/// at least one requiring mod is neither itself nor its ancestor or descendant.
		/// SharedOptionUsers is reset first so a rerun drops stale links. Afterwards each group's
		/// top-level shared radio rows form a family whose first row opens the shared options.
		/// </summary>
		private void MarkSharedOptions()
		{
			List<ModItem> list = AllMods().ToList();
			Dictionary<string, List<ModItem>> dictionary = new Dictionary<string, List<ModItem>>(StringComparer.OrdinalIgnoreCase);
			foreach (ModItem requirer in list)
			{
				if (requirer.CatalogModel == null)
				{
					continue;
				}
				foreach (CatalogPackage package in requirer.CatalogModel.Packages)
				{
					foreach (string req in package.Requires)
					{
						if (!dictionary.TryGetValue(req, out var requirers))
						{
							dictionary[req] = (requirers = new List<ModItem>());
						}
						if (!requirers.Contains(requirer))
						{
							requirers.Add(requirer);
						}
					}
				}
			}
			foreach (ModItem option in list)
			{
				option.SharedOptionUsers = null;
				if (!string.IsNullOrEmpty(option.Id) && !option.HasStandalonePayload && !option.HasActions && dictionary.TryGetValue(option.Id, out var users))
				{
					List<ModItem> otherUsers = (from user in users
					where user != option && !IsAncestorOf(option, user) && !IsAncestorOf(user, option)
					select user).ToList();
					if (otherUsers.Count != 0)
					{
						option.SharedOptionUsers = otherUsers;
						Logger.Info("Shared option: " + option.Id + " used by " + otherUsers.Count + " mod(s)");
					}
				}
			}
			LiftCrossGroupSharedOptions(list);
			_sharedOptionFamilies = Categories.SelectMany((CategoryItem category) => category.Groups).Select((ModGroup group) => group.Mods.Where((ModItem mod) => mod.IsSharedOption && mod.IsRadio).ToList())
				.Where((List<ModItem> family) => family.Count > 0)
				.ToList();
			foreach (List<ModItem> sharedOptionFamily in _sharedOptionFamilies)
			{
				sharedOptionFamily[0].OpensSharedOptions = true;
			}
			_sharedOptions = list.Where((ModItem mod) => mod.IsSharedOption).ToList();
		}

		/// <summary>
		/// Only top-level rows are examined, and a row is lifted when its users sit in at least two
		/// distinct groups (a null GroupId counts as ""). The ToList copies allow removal while
		/// iterating. Lifted rows lose their parent and depth and move into one non-exclusive group
		/// per category, "&lt;NameKey&gt;__shared", which is appended after the category's other
		/// groups.
		/// </summary>
		private void LiftCrossGroupSharedOptions(List<ModItem> mods)
		{
			foreach (CategoryItem category in Categories)
			{
				List<ModItem> lifted = new List<ModItem>();
				foreach (ModGroup group in category.Groups.ToList())
				{
					foreach (ModItem mod in group.Mods.ToList())
					{
						if (mod.SharedOptionUsers != null)
						{
							HashSet<string> groupIds = new HashSet<string>(from user in mod.SharedOptionUsers
							select user.GroupId ?? string.Empty, StringComparer.OrdinalIgnoreCase);
							if (groupIds.Count >= 2)
							{
								group.Mods.Remove(mod);
								lifted.Add(mod);
							}
						}
					}
				}
				if (lifted.Count == 0)
				{
					continue;
				}
				ModGroup modGroup = new ModGroup
				{
					Name = string.Empty,
					PersistId = category.NameKey + "__shared",
					IsExclusive = false
				};
				foreach (ModItem item in lifted)
				{
					item.IsLiftedSharedOption = true;
					item.Parent = null;
					item.Depth = 0;
					item.GroupId = modGroup.PersistId;
					item.GroupName = category.DisplayName;
					modGroup.Mods.Add(item);
				}
				category.Groups.Add(modGroup);
				Logger.Info("Shared settings lifted out of their group: " + string.Join(", ", lifted.Select((ModItem m) => m.Id)) + " -> " + category.NameKey);
			}
		}

		/// <summary>
		/// The guard makes calls that arrive while IsChecked is being changed return at once. In a
		/// family with no live option every row is unchecked; otherwise, when none is checked, the
		/// first available row is checked. Notifications run after the guard is released and reach
		/// every shared option.
		/// </summary>
		private void EnforceSharedOptions()
		{
			if (_enforcingSharedOptions || _sharedOptions.Count == 0)
			{
				return;
			}
			_enforcingSharedOptions = true;
			try
			{
				foreach (List<ModItem> sharedOptionFamily in _sharedOptionFamilies)
				{
					if (!sharedOptionFamily.Any((ModItem option) => option.IsSharedOptionLive))
					{
						foreach (ModItem item in sharedOptionFamily)
						{
							if (item.IsChecked)
							{
								item.IsChecked = false;
							}
						}
					}
					else if (!sharedOptionFamily.Any((ModItem option) => option.IsChecked))
					{
						ModItem firstAvailable = sharedOptionFamily.FirstOrDefault((ModItem option) => !option.IsUnavailable);
						if (firstAvailable != null)
						{
							firstAvailable.IsChecked = true;
						}
					}
				}
			}
			finally
			{
				_enforcingSharedOptions = false;
			}
			foreach (ModItem sharedOption in _sharedOptions)
			{
				sharedOption.NotifySharedOptionState();
			}
		}

		/// <summary>
		/// Walks up from the mod's parent, so a mod is never its own ancestor.
		/// </summary>
		private static bool IsAncestorOf(ModItem ancestor, ModItem mod)
		{
			for (ModItem modItem = mod.Parent; modItem != null; modItem = modItem.Parent)
			{
				if (modItem == ancestor)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Catalog categories and groups are paired with view items by position, and each loop
		/// stops at the shorter list. The shared group appended by lifting lies beyond the
		/// catalog's group count, so it is never paired.
		/// </summary>
		private void ApplyCatalogLanguage()
		{
			string lang = LocalizationService.CurrentCode;
			for (int i = 0; i < _catalog.Categories.Count && i < Categories.Count; i++)
			{
				CatalogCategory catalogCategory = _catalog.Categories[i];
				CategoryItem categoryItem = Categories[i];
				// Falls back to the category id when no localization matches.
				categoryItem.DisplayNameOverride = CatalogData.PickLoc(catalogCategory.Locs, lang)?.Name ?? catalogCategory.Id;
				for (int j = 0; j < catalogCategory.Groups.Count && j < categoryItem.Groups.Count; j++)
				{
					CatalogGroup catalogGroup = catalogCategory.Groups[j];
					ModGroup modGroup = categoryItem.Groups[j];
					string name = CatalogData.PickLoc(catalogGroup.Locs, lang)?.Name;
					// A blank group name becomes null, so its mods take the category's display
					// name as their group name.
					if (string.IsNullOrWhiteSpace(name))
					{
						name = null;
					}
					modGroup.Name = name;
					modGroup.Description = CatalogData.PickDescription(catalogGroup.Locs, lang);
					string groupName = name ?? categoryItem.DisplayName;
					// The lookup spans every group in the category, so rows moved into the shared
					// group are still found. Ids match case-insensitively, and the first row wins
					// on duplicates.
					Dictionary<string, ModItem> modsInStorage = categoryItem.Groups.SelectMany((ModGroup g) => g.Mods).Where((ModItem item) => !string.IsNullOrEmpty(item.Id))
						.GroupBy((ModItem item) => item.Id, StringComparer.OrdinalIgnoreCase)
						.ToDictionary((IGrouping<string, ModItem> g) => g.Key, (IGrouping<string, ModItem> g) => g.First(), StringComparer.OrdinalIgnoreCase);
					foreach (CatalogMod mod in catalogGroup.Mods)
					{
						if (mod.Id != null && modsInStorage.TryGetValue(mod.Id, out var modItem))
						{
							ApplyModLanguage(mod, modItem, groupName, lang);
						}
					}
				}
			}
			// These run after all group names and descriptions have been set.
			ReopenHeaderlessGroups();
			ApplyGroupLevelRows();
			foreach (NewModEntry item in NewMods.Concat(ReturnedMods))
			{
				item.NotifyLanguageChanged();
			}
		}

		/// <summary>
		/// Rows are marked as group-level only when their group is unfiltered and headerless and
		/// the category has more than one group; the flag is set on every nested row.
		/// </summary>
		private void ApplyGroupLevelRows()
		{
			foreach (CategoryItem category in Categories)
			{
				foreach (ModGroup group in category.Groups)
				{
					bool atGroupLevel = !group.IsFiltered && !group.ShowHeader && category.Groups.Count > 1;
					foreach (ModItem item in group.Mods.SelectMany(Flatten))
					{
						item.AtGroupLevel = atGroupLevel;
					}
				}
			}
		}

		/// <summary>
		/// Headerless groups are always expanded, and their keys (PersistId, else Name) are taken
		/// out of the collapsed list; configuration is saved once if any key was removed.
		/// </summary>
		private void ReopenHeaderlessGroups()
		{
			List<string> collapsedGroups = _configuration.Config.CollapsedGroups;
			int reopened = 0;
			foreach (ModGroup group in Categories.SelectMany((CategoryItem c) => c.Groups).Where((ModGroup g) => !g.ShowHeader))
			{
				string key = group.PersistId ?? group.Name;
				if (key != null && collapsedGroups.Remove(key))
				{
					reopened++;
				}
				if (!group.IsExpanded)
				{
					group.InitializeExpansion(expanded: true);
				}
			}
			if (reopened != 0)
			{
				_configuration.Save();
				Logger.Info("Reopened " + reopened + " group(s) with no header that an older build had collapsed");
			}
		}

		/// <summary>
		/// Authors come from the Author field when it is non-blank; otherwise they come from the
		/// credit in the en-US description. The description shown for the current language has
		/// those credits stripped. Children are paired with view children by index, and all of them
		/// share the top-level group name.
		/// </summary>
		private static void ApplyModLanguage(CatalogMod catalogMod, ModItem mod, string groupName, string lang)
		{
			CatalogLoc catalogLoc = CatalogData.PickLoc(catalogMod.Locs, lang);
			mod.Name = (catalogLoc?.Name ?? catalogMod.Id);
			mod.GroupName = groupName;
			List<string> authors = (!string.IsNullOrWhiteSpace(catalogMod.Author)) ? SplitAuthors(catalogMod.Author) : AuthorsFromDescription(EnglishDescription(catalogMod));
			mod.Authors = authors;
			mod.Author = ((authors.Count > 0) ? string.Join(", ", authors) : null);
			mod.Description = StripCredits(CatalogData.PickDescription(catalogMod.Locs, lang) ?? string.Empty, authors);
			if (mod.IsUnavailable)
			{
				mod.UnavailableReason = DisabledReasonFor(catalogMod);
			}
			for (int i = 0; i < catalogMod.Children.Count && i < mod.Children.Count; i++)
			{
				ApplyModLanguage(catalogMod.Children[i], mod.Children[i], groupName, lang);
			}
		}

		/// <summary>
		/// Looks up the exact language code first, then the dedicated field for codes starting with
		/// "pl", then the generic reason. For example, "pl-PL" with no dictionary entry returns
		/// DisabledReasonPl if it is non-blank; a blank result is null.
		/// </summary>
		private static string DisabledReasonFor(CatalogMod catalogMod)
		{
			if (catalogMod == null)
			{
				return null;
			}
			string currentCode = LocalizationService.CurrentCode;
			if (currentCode != null && catalogMod.DisabledReasons.TryGetValue(currentCode, out var reason))
			{
				return reason;
			}
			if (currentCode != null && currentCode.StartsWith("pl", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(catalogMod.DisabledReasonPl))
			{
				return catalogMod.DisabledReasonPl;
			}
			if (!string.IsNullOrWhiteSpace(catalogMod.DisabledReason))
			{
				return catalogMod.DisabledReason;
			}
			return null;
		}

		/// <summary>
		/// Returns null when no en-US localization exists.
		/// </summary>
		private static string EnglishDescription(CatalogMod catalogMod)
		{
			return catalogMod.Locs.FirstOrDefault((CatalogLoc loc) => string.Equals(loc.Lang, "en-US", StringComparison.OrdinalIgnoreCase))?.Description;
		}

		/// <summary>
		/// Only the last credit match is used, through its first capture group; a missing
		/// description, no match or any exception yields an empty list.
		/// </summary>
		private static List<string> AuthorsFromDescription(string description)
		{
			try
			{
				if (string.IsNullOrEmpty(description))
				{
					return new List<string>();
				}
				System.Text.RegularExpressions.MatchCollection matchCollection = AuthorCredit.Matches(description);
				if (matchCollection.Count == 0)
				{
					return new List<string>();
				}
				return SplitAuthors(matchCollection[matchCollection.Count - 1].Groups[1].Value);
			}
			catch (Exception ex)
			{
				Logger.Warn("Author extraction from description failed", ex);
				return new List<string>();
			}
		}

		/// <summary>
		/// Parts are trimmed. Empty parts, "unknown author" and anything starting with "based on"
		/// are dropped, and duplicates are removed case-insensitively in first-seen order. A null
		/// credit gives an empty list.
		/// </summary>
		private static List<string> SplitAuthors(string credit)
		{
			return (from part in AuthorSeparators.Split(credit ?? string.Empty)
			select part.Trim() into part
			where part.Length > 0 && !part.Equals("unknown author", StringComparison.OrdinalIgnoreCase) && !part.StartsWith("based on", StringComparison.OrdinalIgnoreCase)
			select part).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		}

		/// <summary>
		/// Every AuthorCredit match is removed, but a PolishCredit match is removed only when it
		/// names a known author. On an exception the untrimmed original is returned.
		/// </summary>
		private static string StripCredits(string description, List<string> authors)
		{
			try
			{
				string stripped = AuthorCredit.Replace(description, string.Empty);
				if (authors.Count > 0)
				{
					stripped = PolishCredit.Replace(stripped, delegate(System.Text.RegularExpressions.Match match)
					{
						return NamesAnAuthor(match.Groups[1].Value, authors) ? string.Empty : match.Value;
					});
				}
				return stripped.Trim();
			}
			catch (Exception ex)
			{
				Logger.Warn("Author credit removal failed", ex);
				return description;
			}
		}

		/// <summary>
		/// Compares by prefix on each author's first word: for author "Jan Kowalski", a credit of "
		/// Jan K." matches, and so does "Janek".
		/// </summary>
		private static bool NamesAnAuthor(string credit, List<string> authors)
		{
			string text = credit.Trim();
			return authors.Any((string author) => author.Split(' ')[0] is string firstName && firstName.Length > 0 && text.StartsWith(firstName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Parses the text as base-16 and casts it to one char, so "E8A5" gives U+E8A5; text that
		/// fails to parse gives "?".
		/// </summary>
		private static string GlyphFromHex(string hex)
		{
			try
			{
				return ((char)Convert.ToInt32(hex, 16)).ToString();
			}
			catch
			{
				return "?";
			}
		}
	}
}
