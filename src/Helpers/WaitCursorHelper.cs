using System.Windows.Input;

namespace WelneLia.Helpers
{
    /// <summary>
    /// Screen-level wait cursor. Reference-counted so nested operations
    /// (load → N bus snapshots → render) keep the Wait cursor until the
    /// outermost caller finishes.
    /// </summary>
    internal static class WaitCursorHelper
    {
        private static int _depth;

        public static void Push()
        {
            // Only the first Push sets the cursor; nested pushes just increase the depth.
            if (_depth++ == 0)
                Mouse.OverrideCursor = Cursors.Wait;
        }

        public static void Pop()
        {
            // An extra Pop with no matching Push is ignored so the depth never goes negative.
            if (_depth <= 0)
                return;

            if (--_depth == 0)
                Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Clears the wait cursor regardless of nesting depth (e.g. when a
        /// loop detects a state where Pop would not be paired correctly).
        /// </summary>
        public static void ForceClear()
        {
            _depth = 0;
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Set(true) and Set(false) must still be paired like Push and Pop.
        /// </summary>
        public static void Set(bool active)
        {
            if (active)
            {
                Push();
                return;
            }

            Pop();
        }
    }
}
