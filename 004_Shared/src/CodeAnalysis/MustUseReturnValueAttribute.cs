using System;

namespace Shared.CodeAnalysis
{
    /// <summary>
    /// Marks a method whose result the caller has to check, because ignoring it hides a failure.
    /// Same meaning as the JetBrains annotation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MustUseReturnValueAttribute : Attribute
    {
    }
}
