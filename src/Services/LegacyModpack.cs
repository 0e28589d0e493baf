/*
 * Plain data holders for a legacy modpack's game path and catalog ids, and for the outcome of
 * reading a selection file.
 */
using System;
using System.Collections.Generic;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Services
{
    public class LegacyModpackInfo
    {
        public string GamePath;
        public List<string> CatalogIds = new List<string>();
    }

    public class SelectionFileResult
    {
        public List<string> Ids = new List<string>();
        public List<string> Unmatched = new List<string>();
        public bool Recognized;
        public string SourceGame;

        /// <summary>
        /// True only for a recognized file naming a game other than WoT, compared ignoring case; a
        /// blank SourceGame gives false.
        /// </summary>
        public bool IsOtherGame
        {
            get
            {
                return Recognized && !string.IsNullOrEmpty(SourceGame)
                    && !SourceGame.Equals("WoT", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
