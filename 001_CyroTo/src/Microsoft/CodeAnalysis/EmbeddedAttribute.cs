/*
 * Declares an empty marker attribute for code analysis use.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute { }
}
