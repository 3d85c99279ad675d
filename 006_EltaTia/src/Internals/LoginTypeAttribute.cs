/*
 * Marks a class with one required login-type name; a null name is rejected at construction with
 * ArgumentNullException.
 */
using System;
namespace EltaTia.Internals
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    internal class LoginTypeAttribute : Attribute
    {
        public string Name { get; }
        public LoginTypeAttribute(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name)); ;
        }
    }
}
