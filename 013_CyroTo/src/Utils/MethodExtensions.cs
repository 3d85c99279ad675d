using System;

namespace CyroTo.Utils
{
    public static class MethodExtensions
    {
        /// <summary>
        /// Runs the action and ignores any exception it throws.
        /// </summary>
        public static void TryDo(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }
    }
}
