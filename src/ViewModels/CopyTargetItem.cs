namespace Calvomex.ModManager.ViewModels
{
    /// <summary>
    /// ViewModel of one copy target in the per-mod "Copy to client" menu.
    /// </summary>
    public sealed class CopyTargetItem
    {
        /// <summary>
        /// These are plain properties with no change notification, so set them all before the menu
        /// binds.
        /// </summary>
        public GameClientItem Client { get; set; }
        public string Detail { get; set; }
        public bool IsEnabled { get; set; }
    }
}
