/*
 * Declares two attribute types that take an optional id, name and version for a plugin class or a
 * preloader patcher class. Both are conditional on the CodeGeneration symbol, so any use of them
 * is kept in the build only when that symbol is defined.
 */
using System;
using System.Diagnostics;
using BepInEx;
using BepInEx.Preloader.Core.Patching;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    [Conditional("CodeGeneration")]
    internal sealed class BepInAutoPluginAttribute : Attribute
    {
        /// <summary>
        /// The arguments are accepted and discarded, and the attribute keeps no state.
        /// </summary>
        public BepInAutoPluginAttribute(string id = null, string name = null, string version = null) { }
    }
}

namespace BepInEx.Preloader.Core.Patching
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    [Conditional("CodeGeneration")]
    internal sealed class PatcherAutoPluginAttribute : Attribute
    {
        public PatcherAutoPluginAttribute(string id = null, string name = null, string version = null) { }
    }
}
