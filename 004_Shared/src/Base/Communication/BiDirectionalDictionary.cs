using System.Collections.Generic;

namespace Shared.Base.Communication
{
    /// <summary>
    /// Pairs objects with string ids and looks them up either way. Not thread-safe.
    /// </summary>
    public class BiDirectionalDictionary<T> where T : class
    {
        private readonly Dictionary<string, T> _objects = new Dictionary<string, T>();
        private readonly Dictionary<T, string> _ids = new Dictionary<T, string>();

        /// <summary>
        /// Replaces any pairing either of the two had before.
        /// </summary>
        public void AddObject(T value, string id)
        {
            if (_ids.TryGetValue(value, out var oldId))
            {
                _objects.Remove(oldId);
            }

            if (_objects.TryGetValue(id, out var oldValue))
            {
                _ids.Remove(oldValue);
            }

            _objects[id] = value;
            _ids[value] = id;
        }

        public bool GetObjectFromId(string id, out T value)
        {
            value = null;
            return id != null && _objects.TryGetValue(id, out value);
        }

        public bool GetIdFromObject(T value, out string id)
        {
            id = null;
            return value != null && _ids.TryGetValue(value, out id);
        }
    }
}
