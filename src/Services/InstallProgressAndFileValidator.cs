/*
 * Holds two plain mutable data classes with public fields and no behaviour: one carries install
 * progress figures, the other an ETag string and an unchanged flag.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Calvomex.ModManager.Services.Diagnostics;

namespace Calvomex.ModManager.Services
{
    public class InstallProgress
    {
        /// <summary>
        /// Starts empty, while Phase and Status start null, so code reading those two must allow
        /// for null.
        /// </summary>
        public string Text = string.Empty;
        public long Done;
        public long Total;
        public double Speed;
        public double Percent;
        public bool Finishing;
        /// <summary>
        /// Starts at -1 rather than zero, unlike the other numeric fields.
        /// </summary>
        public long EtaSeconds = -1;
        public string Phase;
        public string Status;
        public int ModTotal;
        public int ModCompleted;
        public long FileTotal;
        public long FileDone;
        /// <summary>Percent, Done/Total and EtaSeconds describe the whole batch, not one step.</summary>
        public bool Batch;
    }

    public class FileValidator
    {
        public string ETag;
        public bool Unchanged;
    }
}
