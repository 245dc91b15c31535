/*
 * Presents an array of DataRow objects as an ObnoDexChildList, turning each row into a typed
 * wrapper through the session only when it is read by index, by First or during enumeration. The
 * list holds no wrappers of its own, so each read asks the session again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Sydaza.ObnoDex.Dataset.Wrappers
{
    public class ObnoDexDatasetChildList<WrapperType> : ObnoDexChildList<WrapperType>
        where WrapperType : IObnoDexObject
    {
        private readonly ObnoDexDatasetSession Session_;
        /// <summary>
        /// The rows are used as given: Count is their length and indexes follow their order.
        /// </summary>
        private readonly DataRow[] Data_;

        public ObnoDexDatasetChildList(ObnoDexDatasetSession session, DataRow[] data)
        {
            Session_ = session;
            Data_ = data;
        }

        public override int Count
        {
            get { return Data_.Length; }
        }

        public override WrapperType First
        {
            // Reads row zero directly, so an empty array makes this throw
            // IndexOutOfRangeException.
            get { return Session_.Get<WrapperType>(Data_[0]); }
        }

        public override WrapperType this[int index]
        {
            get { return Session_.Get<WrapperType>(Data_[index]); }
        }

        public override WrapperType AddNew()
        {
            throw new System.NotImplementedException();
        }

        public override IEnumerator<WrapperType> GetEnumerator()
        {
            // Walks the array's non-generic enumerator and converts each row only when Current is
            // read.
            return new ChildEnumerator(Session_, Data_.GetEnumerator());
        }

        public class ChildEnumerator : IEnumerator<WrapperType>
        {
            private readonly ObnoDexDatasetSession Session_;
            private readonly IEnumerator DataEnumerator_;

            public ChildEnumerator(ObnoDexDatasetSession session, IEnumerator dataEnumerator)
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

            public WrapperType Current
            {
                // Each read of Current asks the session again for a wrapper of the current row, so
                // reading it twice makes two session calls for one row.
                get { return Session_.Get<WrapperType>((DataRow)DataEnumerator_.Current); }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public void Dispose()
            {
            }
        }
    }
}
