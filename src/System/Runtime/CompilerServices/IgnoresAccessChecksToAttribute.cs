/*
 * Defines, in the runtime's own namespace, a repeatable assembly attribute that names another
 * assembly; its constructor keeps nothing.
 */
using System;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        internal IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
