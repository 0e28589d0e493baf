using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Services
{
    // How an attempt to repair the mods folder's permissions ended.
    public enum PermissionRepairOutcome
    {
        /// <summary>
        /// The permissions were repaired.
        /// </summary>
        Fixed,

        /// <summary>
        /// The repair was not attempted because it was declined.
        /// </summary>
        Declined,

        Failed
    }

    // What to do about a game that is running now.
    public enum RunningAppChoice
    {
        /// <summary>
        /// Close the running game, then go on.
        /// </summary>
        CloseAndContinue,

        Skip,

        /// <summary>
        /// Stop the whole operation rather than this one step.
        /// </summary>
        Cancel
    }
}
