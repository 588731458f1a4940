/*
 * Declares a memberless marker attribute for classes, structs, enums, interfaces and delegates; it
 * is not inherited.
 */
#nullable enable

using System;

namespace Microsoft.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate, Inherited = false)]
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
