/*
 * Marks a patcher class with an optional id, name and version; uses drop out of compiled metadata
 * unless CodeGeneration is defined.
 */
using System;
using System.Diagnostics;

namespace BepInEx.Preloader.Core.Patching
{
    [Conditional("CodeGeneration")]
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class PatcherAutoPluginAttribute : Attribute
    {
        public PatcherAutoPluginAttribute(string id = null, string name = null, string version = null)
        {
        }
    }
}
