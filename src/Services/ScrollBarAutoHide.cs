using System;
using System.Windows;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// The "hide scrollbars until needed" preference.
    /// <para>
    /// The scrollbar styles read the resource named by <see cref="ResourceKey"/> as the opacity
    /// of an idle scrollbar; this sets it to 0 when hiding and 1 otherwise.
    /// </para>
    /// </summary>
    public static class ScrollBarAutoHide
    {
        /// <summary>Must match the key the scrollbar styles reference.</summary>
        private const string ResourceKey = "CalvomexScrollBarRestOpacity";

        public static bool Enabled { get; private set; }

        public static void Apply(bool enabled)
        {
            // Stored first, so Reapply can still set the resource later if there was no
            // Application yet.
            Enabled = enabled;
            try
            {
                var app = Application.Current;
                // Double literals, because the styles use the value as an opacity. A failure is
                // logged, never thrown.
                if (app != null)
                    app.Resources[ResourceKey] = enabled ? 0.0 : 1.0;
            }
            catch (Exception exception)
            {
                Logger.Error("Scrollbar auto-hide failed", exception);
            }
        }

        /// <summary>Call after styles are merged so the stored value wins over the default.</summary>
        public static void Reapply()
        {
            Apply(Enabled);
        }
    }
}
