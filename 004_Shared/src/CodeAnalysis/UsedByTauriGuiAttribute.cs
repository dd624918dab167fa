using System;

namespace Shared.CodeAnalysis
{
    /// <summary>
    /// Marks code that the Tauri desktop GUI calls, so it is not reported as unused. With
    /// AsInterface the GUI binds to the type's public members as its interface, so those members
    /// are a contract and must keep their names and signatures.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class UsedByTauriGuiAttribute : Attribute
    {
        public bool AsInterface { get; set; }
    }
}
