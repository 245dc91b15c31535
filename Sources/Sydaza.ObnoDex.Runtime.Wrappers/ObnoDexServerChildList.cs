/*
 * Adapts a DataObjectChildList to ObnoDexChildList, mapping each DataObject to a wrapper through
 * ObnoDexServerSession.Get, which passes it through the session's null and class checks. Count,
 * indexing, First and AddNew all delegate to the underlying list, so this class keeps no state
 * beyond the session and that list.
 */
using System.Collections.Generic;
using Sydaza.ObnoDex;
using Sydaza.ObnoDex.Wrappers;

namespace Sydaza.ObnoDex.Runtime.Wrappers
{
    public class ObnoDexServerChildList<ChildWrapperType> : ObnoDexChildList<ChildWrapperType>
        where ChildWrapperType : IObnoDexObject
    {
        private readonly ObnoDexServerSession Session_;
        private readonly DataObjectChildList Data_;

        public ObnoDexServerChildList(ObnoDexServerSession session, DataObjectChildList data)
        {
            Session_ = session;
            Data_ = data;
        }

        public override int Count
        {
            get { return Data_.Count; }
        }

        public override ChildWrapperType First
        {
            get { return Session_.Get<ChildWrapperType>(Data_.First); }
        }

        public override ChildWrapperType this[int index]
        {
            get { return Session_.Get<ChildWrapperType>(Data_[index]); }
        }

        public override ChildWrapperType AddNew()
        {
            // The underlying list creates and adds the new DataObject first, and only then is it
            // wrapped.
            return Session_.Get<ChildWrapperType>(Data_.AddNew());
        }

        public override IEnumerator<ChildWrapperType> GetEnumerator()
        {
            // Enumeration uses the data list's non-generic enumerator, and its elements must be
            // DataObject or the cast in Current throws InvalidCastException.
            return new ChildEnumerator(Session_, Data_.GetEnumerator());
        }

        public class ChildEnumerator : IEnumerator<ChildWrapperType>
        {
            private readonly ObnoDexServerSession Session_;
            private readonly System.Collections.IEnumerator DataEnumerator_;

            public ChildEnumerator(ObnoDexServerSession session, System.Collections.IEnumerator dataEnumerator)
            {
                Session_ = session;
                DataEnumerator_ = dataEnumerator;
            }

            public bool MoveNext()
            {
                return DataEnumerator_.MoveNext();
            }

            public void Reset()
            {
                DataEnumerator_.Reset();
            }

            public ChildWrapperType Current
            {
                // Wrapping happens on every read of Current, so reading it twice yields two
                // wrapper calls for one element.
                get { return Session_.Get<ChildWrapperType>((DataObject)DataEnumerator_.Current); }
            }

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public void Dispose()
            {
            }
        }
    }
}
