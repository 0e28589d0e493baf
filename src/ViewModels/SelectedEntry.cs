/*
 * One picked row: display text, two ModItem references, and optional Structure text, which
 * HasStructure reports when non-empty.
 */
namespace Calvomex.ModManager.ViewModels
{
    public class SelectedEntry
    {
        public string Text { get; set; }
        public ModItem Mod { get; set; }
        public ModItem Target { get; set; }
        public string Structure { get; set; }
        public bool HasStructure { get { return !string.IsNullOrEmpty(Structure); } }
    }
}
