using System;
using System.Windows;

namespace CyroTo.UI.Wpf.Utils
{
    public static class Exceptions
    {
        /// <summary>
        /// Builds (does not throw) an exception whose message is the template resource filled
        /// with arg; arg is itself looked up as a resource key and used as it is when no such
        /// resource exists.
        /// </summary>
        public static Exception Throw(string templateResourceKey, string arg)
        {
            var template = Application.Current.FindResourceSafe<string>(templateResourceKey);
            Application.Current.TryFindResourceSafe(arg, out var value, arg);
            return new Exception(string.Format(template, value));
        }
    }
}
