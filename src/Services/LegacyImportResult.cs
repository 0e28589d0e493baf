/*
 * Tallies a legacy import; IsEmpty holds only when both package and custom-file counts are zero,
 * whatever PackageBytes says.
 */
using Calvomex.ModManager.Services.Catalog;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace Calvomex.ModManager.Services
{
    public class LegacyImportResult
    {
        public int Packages, CustomFiles;
        public long PackageBytes;
        public bool IsEmpty
        {
            get { return Packages == 0 && CustomFiles == 0; }
        }
    }
}
