/*
 * Declares the contract for child lists of typed wrappers: a count, a first item, an indexer,
 * AddNew and typed enumeration.
 */
using System.Collections;
using System.Collections.Generic;

namespace Sydaza.ObnoDex
{
    public abstract class ObnoDexChildList<ChildWrapperType> : IEnumerable<ChildWrapperType>
        where ChildWrapperType : IObnoDexObject
    {
        public abstract int Count { get; }
        public abstract ChildWrapperType First { get; }
        public abstract ChildWrapperType this[int index] { get; }
        public abstract ChildWrapperType AddNew();

        public abstract IEnumerator<ChildWrapperType> GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator forwards to the typed one.
            return GetEnumerator();
        }
    }
}
