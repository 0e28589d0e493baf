/*
 * Round-trips a selection through ShareCodeService. Encode packs ids and an optional name. Decode
 * returns only the ids found in the given list, hands back the name, and counts the ids it
 * dropped.
 */
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.Tests
{
    public class ShareCodeTests
    {
        [Fact]
        public void SelectionSurvivesTheShareCode()
        {
            var picked = new[] { "xvm", "crosshair_green", "minimap.lines" };
            var code = ShareCodeService.Encode(picked, "My setup");

            var ids = ShareCodeService.Decode(code, picked.Concat(new[] { "other" }), out var name, out var unknown);

            // Order is ignored. "other" is known but was not picked, so it is not returned.
            Assert.Equal(picked.OrderBy(i => i), ids.OrderBy(i => i));
            Assert.Equal("My setup", name);
            Assert.Equal(0, unknown);
        }

        [Fact]
        public void IdTheCatalogDoesNotKnowIsCountedAndLeftOut()
        {
            var code = ShareCodeService.Encode(new[] { "xvm", "gone_mod" });

            var ids = ShareCodeService.Decode(code, new[] { "xvm" }, out _, out var unknown);

            Assert.Equal(new[] { "xvm" }, ids);
            // gone_mod is missing from the known list, so it is dropped and counted once.
            Assert.Equal(1, unknown);
        }
    }
}
