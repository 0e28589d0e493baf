/*
 * Holds a detected game client's path, version, region and source, and builds a display label that
 * leaves out the region when it is WW.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace Calvomex.ModManager.Services
{
    public class DetectedClient
    {
        public string Path { get; set; }
        public string Version { get; set; }
        public string Region { get; set; }
        public string Source { get; set; }
        public string DisplayName
        {
            get
            {
                // An empty region leaves a double space, which Replace collapses. For example,
                // Region "WW" and Version "1.2" give "WoT  1.2", which becomes "WoT 1.2".
                return ("WoT " + ShownRegion + " " + Version).Replace("  ", " ").Trim();
            }
        }
        private string ShownRegion
        {
            get
            {
                if (!string.Equals(Region, "WW", StringComparison.OrdinalIgnoreCase)) return Region;
                return string.Empty;
            }
        }
    }
}
