namespace CyroTo.Utils
{
    public static class DynamicClassExtensions
    {
        /// <summary>
        /// Whether the object has the named property; false for null.
        /// </summary>
        public static bool IsPropertyExist(object obj, string name) => obj?.GetType().GetProperty(name) != null;
    }
}
