/*
 * Marks a class with an optional id, name and version, and the constructor stores none of them.
 */
using System;
using System.Diagnostics;

namespace BepInEx
{
    [Conditional("CodeGeneration")]
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class BepInAutoPluginAttribute : Attribute
    {
        public BepInAutoPluginAttribute(string id = null, string name = null, string version = null)
        {
        }
    }
}
