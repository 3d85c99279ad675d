/*
 * Runs a delegate on the dispatcher thread of Application.Current. It calls the delegate directly
 * when already on that thread, and otherwise blocks in Dispatcher.Invoke until it finishes. The
 * extended Application argument is not used.
 */
using System;
using System.Windows;

namespace CyroTo.VirtualPort.Utils
{
    internal static class ApplicationExtensions
    {
        public static void Invoke(this Application app, Action action)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                action.Invoke();
            }
            else
            {
                Application.Current.Dispatcher.Invoke(action);
            }
        }

        public static T Invoke<T>(this Application app, Func<T> action)
        {
            if (Application.Current.Dispatcher.CheckAccess()) return action.Invoke();
            return Application.Current.Dispatcher.Invoke<T>(action);
        }
    }
}
