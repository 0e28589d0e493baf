using System;

namespace Calvomex.ModManager.Services
{
    /// <summary>Figures shown while something runs.</summary>
    public static class ActivityStats
    {
        /// <summary>Time left as words, e.g. "45 s left", "3 min left", "1 h 05 min left".</summary>
        public static string Remaining(long seconds)
        {
            if (seconds < 60) return Math.Max(1, seconds) + " s left";
            if (seconds < 3600) return seconds / 60 + " min left";
            return seconds / 3600 + " h " + (seconds % 3600 / 60).ToString("00") + " min left";
        }
    }
}
