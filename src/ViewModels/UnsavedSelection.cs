using System.Collections.Generic;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>What the ticks would change that is not installed yet, by mod id.</summary>
    public sealed class UnsavedSelection
    {
        /// <summary>Ticked mods the game does not have.</summary>
        public List<string> Added { get; } = new List<string>();

        /// <summary>Installed mods that are unticked.</summary>
        public List<string> Dropped { get; } = new List<string>();

        public bool Any => Added.Count > 0 || Dropped.Count > 0;
    }
}
