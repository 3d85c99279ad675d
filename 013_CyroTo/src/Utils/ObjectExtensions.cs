/*
 * Casts any object to T; a wrong type throws InvalidCastException.
 */
namespace CyroTo.Utils
{
    public static class ObjectExtensions
    {
        public static T To<T>(this object value) => (T)value;
    }
}
