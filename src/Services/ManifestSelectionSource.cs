using Calvomex.ModManager.Models;
using System.Linq;

namespace Calvomex.ModManager.Services
{
    /// <summary>Where the selections for an install were taken from.</summary>
    public enum ManifestSelectionSource
    {
        /// <summary>No manifest has been written yet.</summary>
        NoManifest,
        /// <summary>A manifest exists but could not be used.</summary>
        Unreadable,
        /// <summary>Manifest with explicit per-mod selections.</summary>
        Selections,
        /// <summary>Manifest records installed mods.</summary>
        InstalledMods
    }
}
