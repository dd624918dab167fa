/*
 * List of strings whose Equals hands off to the ContentEquals extension when the other object is
 * also a ComparableList, so two of them are not compared by reference. Null or any other type is
 * unequal. The parameterless constructor starts empty.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types
{
    public class ComparableList : List<string>
    {

        public ComparableList() { }

        public ComparableList(IEnumerable<string> list) : base(list) { }

        public override bool Equals(object obj)
        {
            return (obj != null) && (obj is ComparableList comparableList) && Equals(comparableList);
        }

        protected bool Equals(ComparableList other)
        {
            return other.ContentEquals(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

    }
}
