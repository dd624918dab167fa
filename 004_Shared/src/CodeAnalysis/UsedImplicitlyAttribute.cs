using System;

namespace Shared.CodeAnalysis
{
    /// <summary>
    /// Marks a member that is used without a visible reference (by reflection or by another
    /// program), so it is not reported as unused. Same meaning as the JetBrains annotation.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}
