/*
 * Defines the nullable metadata attribute, which stores one nullability flag byte per annotated
 * type position.
 */
using System;

#nullable enable

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// A single flag is wrapped in a one-element array, so NullableFlags is always an array,
        /// never a lone byte.
        /// </summary>
        public NullableAttribute(byte c) => this.NullableFlags = new byte[]
        {
            c
        };

        public NullableAttribute(byte[] c) => this.NullableFlags = c;
    }
}
