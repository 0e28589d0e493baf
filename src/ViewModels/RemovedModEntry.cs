namespace Calvomex.ModManager.ViewModels
{
    /// <summary>A mod the active client had that left the catalog or was disabled, for the bell.</summary>
    public sealed class RemovedModEntry
    {
        public string Name { get; set; }
        public string ReasonText { get; set; }
        public bool Seen { get; set; }
    }
}
