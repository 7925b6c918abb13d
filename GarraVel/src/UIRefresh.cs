using System;
using System.Windows;
using System.Windows.Threading;

namespace GarraVel
{
    /// <summary>
    /// refresh UI elements immediately.
    /// </summary>
    public static class UIRefresh
    {
        /// <summary>
        /// Doing nothing is the point; only the wait for the dispatcher matters.
        /// </summary>
        private static Action EmptyDelegate = delegate ()
        {

        };
        public static void Refresh(this UIElement uiElement)
        {
            // A synchronous Invoke at Render priority returns after pending work at Render priority
            // or above, including layout and render, has run.
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }
    }
}
