/*
 * Plain record of six string properties with no defaults or validation; each starts null.
 */
using System;

namespace Calvomex.ModManager.Services
{
    internal sealed class ClientRestore
    {
        public string Path { get; set; }
        public string Type { get; set; }
        public string Match { get; set; }
        public string Was { get; set; }
        public string Now { get; set; }
        public string Anchor { get; set; }
    }
}
