using System;

namespace Shared.Communication.JsonRpc
{
    /// <summary>
    /// A method marked true is refused on any connection but the main one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AllowOnlyOnMainConnectionAttribute : Attribute
    {
        public AllowOnlyOnMainConnectionAttribute(bool allowOnlyOnMainConnection)
        {
            AllowOnlyOnMainConnection = allowOnlyOnMainConnection;
        }

        public bool AllowOnlyOnMainConnection { get; }
    }
}
