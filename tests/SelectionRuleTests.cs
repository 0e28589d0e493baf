using System.Xml.Linq;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.ViewModels;

namespace Calvomex.ModManager.Tests
{
    /// <summary>
    /// The catalog's picking rules as ModItem keeps them (the mods page builds one per catalog mod, with
    /// these flags), and the presets the settings file carries.
    /// </summary>
    public class SelectionRuleTests
    {
        private static ModItem Child(ModItem parent, string id, bool radio = false, bool unavailable = false, CatalogMod model = null)
        {
            var child = new ModItem { Id = id, IsRadio = radio, IsUnavailable = unavailable, HasPayload = true, HasUnconditionalPayload = true, CatalogModel = model, Parent = parent };
            parent.Children.Add(child);
            return child;
        }

        [Fact]
        public void ModThatRequiresARadioGetsTheFirstAvailableOneAndKeepsIt()
        {
            var hangar = new ModItem { Id = "hangar", HasUnconditionalPayload = true, RequireRadio = true };
            var day = Child(hangar, "day", radio: true, unavailable: true);
            var night = Child(hangar, "night", radio: true);
            var dusk = Child(hangar, "dusk", radio: true);
            var flags = Child(hangar, "flags");

            hangar.ToggleSelection();
            night.ToggleSelection();

            Assert.Equal(new[] { true, false, true, false, true }, new[] { hangar, day, night, dusk, flags }.Select(m => m.IsChecked));
            night.RemoveSelection();
            Assert.False(hangar.IsBranchChecked);
        }

        // A preset or a copied selection sets IsChecked itself, so the variant rule has to answer there too.
        [Fact]
        public void ModOfferingVariantsTicksItsFirstVariantAndDropsThemWithIt()
        {
            var hangar = new ModItem { Id = "hangar", HasUnconditionalPayload = true };
            var day = Child(hangar, "day", radio: true);
            var night = Child(hangar, "night", radio: true);
            var shadows = new CatalogMod { Id = "shadows" };
            shadows.Packages.Add(new CatalogPackage { File = "shadows.zip", Requires = { "night" } });
            Child(hangar, "shadows", model: shadows);

            hangar.IsChecked = true;
            Assert.True(hangar.OffersVariants);
            Assert.True(day.IsChecked);
            Assert.False(night.IsChecked);

            hangar.IsChecked = false;
            Assert.False(day.IsChecked);
        }

        [Fact]
        public void ModThatRequiresAChildIsDroppedWithItsLastChild()
        {
            var sight = new ModItem { Id = "sight", HasUnconditionalPayload = true, RequireChild = true };
            var unavailable = Child(sight, "classic", unavailable: true);
            var dots = Child(sight, "dots");

            sight.IsChecked = true;
            Assert.False(unavailable.IsChecked);
            Assert.True(dots.IsChecked);

            dots.IsChecked = false;
            Assert.False(sight.IsChecked);
        }

        // The mods page writes each preset file as <Preset Game Saved><Mod Id>name</Mod>...; the settings file
        // carries them under their file names and hands them back to be filed again.
        [Fact]
        public void PresetsTravelInTheSettingsFileUnderTheirNames()
        {
            using var dir = new TempDir();
            var file = Path.Combine(dir.Path, "moved" + SettingsTransferService.FileExtension);
            var preset = new XElement("Preset", new XAttribute("Game", "WoT"), new XAttribute("Saved", "2025-01-02 03:04:05"),
                new XElement("Mod", new XAttribute("Id", "xvm"), "XVM"), new XElement("Mod", "Sniper zoom"));
            var mods = new SettingsTransferService.TransferredMods();
            mods.Presets.Add(new KeyValuePair<string, XElement>("Night battles", preset));
            mods.Presets.Add(new KeyValuePair<string, XElement>(" ", new XElement("Preset")));
            SettingsTransferService.Export(new AppConfig(), file, mods);

            SettingsTransferService.Import(new AppConfig(), file, out _, out var back);

            var carried = Assert.Single(back.Presets);
            Assert.Equal("Night battles", carried.Key);
            Assert.Equal("WoT", (string)carried.Value.Attribute("Game"));
            Assert.Equal(new[] { "xvm:XVM", ":Sniper zoom" }, carried.Value.Elements("Mod").Select(m => (string)m.Attribute("Id") + ":" + m.Value));
            Assert.Null(back.Selection);
        }
    }
}
