/*
 * Lets any object be turned into JSON text through Serializer.ToJson.
 */
namespace Shared.Utility.Json
{
    public static class JsonExtensions
    {
        public static string ToJson(this object data)
        {
            return Serializer.ToJson(data);
        }
    }
}
