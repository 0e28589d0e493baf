/*
 * Holds a detected game client's details and builds a display label that hides the WW region.
 */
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
            // Example: Region "WW", Version "1.2" gives "WoT 1.2"; Replace collapses the double
            // space an empty region leaves, and Trim drops trailing space when Version is empty.
            get { return ("WoT " + ShownRegion + " " + Version).Replace("  ", " ").Trim(); }
        }

        private string ShownRegion
        {
            get { return string.Equals(Region, "WW", StringComparison.OrdinalIgnoreCase) ? string.Empty : Region; }
        }
    }
}
