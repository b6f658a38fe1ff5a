/*
 * Broadcasts theme changes through a static event raised with a null sender and empty arguments.
 */
using System;

namespace WelneLia.Helpers
{
    public static class ThemeChangeNotifier
    {
        public static event EventHandler Changed;

        public static void RaiseChanged()
        {
            if (Changed != null)
            {
                Changed(null, EventArgs.Empty);
            }
        }
    }
}
