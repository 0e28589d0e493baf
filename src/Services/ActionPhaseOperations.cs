/*
 * Two property bags for an action phase: ActionPhaseContext carries the sets, lookups and
 * delegates (IsTracked, ExistingRestores, ReadAsset, Report, Canceled) handed to the phase, and
 * ActionPhaseResult gathers what it produced, such as per-mod written paths and restores, path
 * pairs, errors and failure tags. Neither type validates or fills its members beyond the result's
 * collection initializers.
 */
using System;
using System.Collections.Generic;
using Calvomex.ModManager.Services.Diagnostics;

namespace Calvomex.ModManager.Services
{
    internal sealed class ActionPhaseContext
    {
        /// <summary>
        /// Every context member is a settable property with no default, so each stays null until
        /// the caller assigns it.
        /// </summary>
        public ISet<string> ChangedTargetKeys { get; set; }
        public ISet<string> ReinstalledModIds { get; set; }
        public ISet<string> UnpackedFiles { get; set; }
        public IDictionary<string, int> UnpackedOrders { get; set; }
        public ISet<string> SkipModIds { get; set; }
        public Func<string, bool> IsTracked { get; set; }
        public Func<string, List<ClientRestore>> ExistingRestores { get; set; }
        public Func<string, string> ReadAsset { get; set; }
        public IDictionary<string, string> Values { get; set; }
        public InstallLabels Labels { get; set; }
        public Action<InstallProgress> Report { get; set; }
        public Func<bool> Canceled { get; set; }
    }

    internal sealed class ActionPhaseResult
    {
        public bool Canceled { get; set; }
        /// <summary>
        /// Per-mod maps compare keys ignoring case, so mod ids differing only in letter case share
        /// one entry.
        /// </summary>
        public Dictionary<string, List<string>> WrittenByMod { get; } =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<ClientRestore>> RestoreByMod { get; } =
            new Dictionary<string, List<ClientRestore>>(StringComparer.OrdinalIgnoreCase);
        public List<KeyValuePair<string, string>> RebasedClient { get; } = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> DeletedFiles { get; } = new List<KeyValuePair<string, string>>();
        public List<string> Errors { get; } = new List<string>();
        public List<string> FailureTags { get; } = new List<string>();
    }
}
