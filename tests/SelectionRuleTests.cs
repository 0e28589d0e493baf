/*
 * Exercises the tick rules ModItem applies between a parent and its children. A parent that needs
 * a radio picks the first available one. A parent offering variants ticks its first variant. A
 * parent that needs a child is unticked with its last child. Child builds a payload-bearing child
 * linked both ways, so the rules reach it through Parent and Children.
 */
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.ViewModels;

namespace Calvomex.ModManager.Tests
{
    /// <summary>
    /// The catalog's picking rules as ModItem keeps them (the mods page builds one per catalog mod, with
    /// these flags).
    /// </summary>
    public class SelectionRuleTests
    {
        /// <summary>
        /// Sets Parent and adds to the parent's Children, since the rules walk in both directions.
        /// </summary>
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

            // Ticking hangar skips the unavailable day, ticks night and the plain child flags, and
            // leaves dusk off. Toggling night again keeps it ticked because the mod requires a
            // radio.
            hangar.ToggleSelection();
            night.ToggleSelection();

            Assert.Equal(new[] { true, false, true, false, true }, new[] { hangar, day, night, dusk, flags }.Select(m => m.IsChecked));
            // Removing the only ticked radio clears the whole branch.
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
            // The third child's package requires night; the test pairs this with OffersVariants
            // being true.
            shadows.Packages.Add(new CatalogPackage { File = "shadows.zip", Requires = { "night" } });
            Child(hangar, "shadows", model: shadows);

            // Setting IsChecked directly, as a preset does, ticks day as the first variant and
            // leaves night off. Unticking hangar unticks day too.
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

            // The unavailable classic child is skipped and dots is ticked instead.
            sight.IsChecked = true;
            Assert.False(unavailable.IsChecked);
            Assert.True(dots.IsChecked);

            // dots was the last ticked child, so clearing it unticks sight.
            dots.IsChecked = false;
            Assert.False(sight.IsChecked);
        }
    }
}
