/*
 * Declares a repeatable assembly-level attribute naming an assembly; the constructor argument is
 * not stored.
 */
#pragma warning disable CS0104
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        internal IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
