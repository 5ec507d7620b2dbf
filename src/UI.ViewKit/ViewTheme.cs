using System;

namespace UI.ViewKit
{
    /// <summary>
    /// Colour scheme for the module views only, independent of the application's.
    /// Controls listen for <see cref="Changed"/> and rebrush themselves.
    /// </summary>
    public static class ViewTheme
    {
        public static bool IsDark { get; private set; }

        public static event EventHandler Changed;

        public static void Set(bool dark)
        {
            // Set before raising, so handlers read the new value. Changed fires even when the
            // value is unchanged.
            IsDark = dark;

            // The local copy keeps an unsubscribe between the check and the call from nulling it.
            EventHandler handler = Changed;

            if (handler != null)
            {
                handler(null, EventArgs.Empty);
            }
        }
    }
}
