/*
 * String-keyed dictionary whose Equals hands off to the ContentEquals extension when the other
 * object is also a ComparableDictionary, so two of them are not compared by reference. Null or any
 * other type compares unequal.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types
{
    public class ComparableDictionary: Dictionary<string,object>
    {
        public ComparableDictionary(Dictionary<string, object> dictionary) : base(dictionary)
        {
        }
        public override bool Equals(object obj)
        {
            return (obj != null) && (obj is ComparableDictionary comparableDictionary) && Equals(comparableDictionary);
        }
        protected bool Equals(ComparableDictionary other)
        {
            return other.ContentEquals(this);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
