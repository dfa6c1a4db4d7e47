/*
 * Gives subclasses value equality: Equals casts to T and compares the two GetEqualityAttributes
 * sequences item by item, in order. GetHashCode folds the same items from 17 as hash*31+item,
 * counting null as 0, so equal objects hash alike.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.General
{
    public abstract class ValueObject<T> where T : ValueObject<T>
    {
        protected abstract IEnumerable<object> GetEqualityAttributes();

        public override bool Equals(object obj)
        {
            var other = obj as T;
            return other != null && GetEqualityAttributes().SequenceEqual(other.GetEqualityAttributes());
        }

        public override int GetHashCode()
        {
            return GetEqualityAttributes().Aggregate(17, (hash, item) => hash * 31 + (item?.GetHashCode() ?? 0));
        }
    }
}
