using System;

namespace Shared.Communication.JsonRpc
{
    /// <summary>
    /// Makes the dispatcher match a method's named parameters in the given case, for example
    /// tunIp4 as tun-ip4 in kebab case.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class JsonCase : Attribute
    {
        public enum CaseType
        {
            KebabCase
        }

        public JsonCase(CaseType type)
        {
            Type = type;
        }

        public CaseType Type { get; }
    }
}
