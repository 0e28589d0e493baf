using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>A ready-made setup from the catalog: a name and the mods it selects.</summary>
    public sealed class ReadyMadeSetup
    {
        public ReadyMadeSetup(string name, IEnumerable<string> modIds, Action<ReadyMadeSetup> apply)
        {
            Name = name;
            ModIds = modIds.ToList();
            ApplyCommand = new RelayCommand(_ => apply(this));
        }

        public string Name { get; }
        public List<string> ModIds { get; }

        /// <summary>Selects the setup's mods in place of the current selection; nothing is installed.</summary>
        public RelayCommand ApplyCommand { get; }
    }
}
