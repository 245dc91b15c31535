/*
 * Defines the public query API as typed generic methods over protected abstract methods that take
 * a Type and work with IObnoDexObject. A subclass supplies storage lookup and wrapping, and the
 * base class only casts results to the requested wrapper type. Query results are wrapped in
 * Enumerable and Enumerator, which cast each item when Current is read, so a wrong item type
 * surfaces during iteration rather than at the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydaza.ObnoDex
{
    public abstract class ObnoDexSession : IDisposable
    {
        #region Single Item

        protected abstract IObnoDexObject AddNew(Type abstractWrapperType);
        protected abstract IObnoDexObject Get(Type abstractWrapperType, IObnoDexObject forObject);
        protected abstract IObnoDexObject Get(Type abstractWrapperType, string id);

        public WrapperType Get<WrapperType>(IObnoDexObject forObject) where WrapperType : IObnoDexObject
        {
            // The direct cast throws InvalidCastException if the subclass returns an object that
            // is not a WrapperType.
            return (WrapperType)Get(typeof(WrapperType), forObject);
        }

        public WrapperType Get<WrapperType>(string id) where WrapperType : IObnoDexObject
        {
            return (WrapperType)Get(typeof(WrapperType), id);
        }

        public WrapperType AddNew<WrapperType>() where WrapperType : IObnoDexObject
        {
            return (WrapperType)AddNew(typeof(WrapperType));
        }

        #endregion

        #region Multiple items

        protected abstract IEnumerable<IObnoDexObject> Query(Type abstractWrapperType, ObnoDexLoadPlan loadPlan
            , string conditionText, params object[] conditionParameters);

        protected abstract IEnumerable<IObnoDexObject> Query(Type abstractWrapperType, int portionSize, out int count
            , ObnoDexLoadPlan loadPlan, string conditionText, params object[] conditionParameters);

        public IEnumerable<WrapperType> Query<WrapperType>(string conditionText, params object[] conditionParameters)
            where WrapperType : IObnoDexObject
        {
            // Passes a null load plan, so the subclass receives no plan text.
            return new Enumerable<WrapperType>(
                Query(typeof(WrapperType), null, conditionText, conditionParameters));
        }

        public IEnumerable<WrapperType> GetAll<WrapperType>() where WrapperType : IObnoDexObject
        {
            // The cast makes this call the load-plan overload, so all objects are queried with no
            // plan and no condition text.
            return Query<WrapperType>((ObnoDexLoadPlan)null, null);
        }

        public IEnumerable<WrapperType> Query<WrapperType>(ObnoDexLoadPlan loadPlan, string conditionText
                                                           , params object[] conditionParameters)
            where WrapperType : IObnoDexObject
        {
            return new Enumerable<WrapperType>(Query(typeof(WrapperType), loadPlan, conditionText, conditionParameters));
        }

        public IEnumerable<WrapperType> Query<WrapperType>(int portionSize, out int count, ObnoDexLoadPlan loadPlan, string conditionText
                                                           , params object[] conditionParameters)
            where WrapperType : IObnoDexObject
        {
            return new Enumerable<WrapperType>(
                Query(typeof(WrapperType), portionSize, out count, loadPlan, conditionText, conditionParameters));
        }

        #endregion

        public abstract void Dispose();

        class Enumerable<WrapperType> : IEnumerable<WrapperType>
            where WrapperType : IObnoDexObject
        {
            readonly IEnumerable<IObnoDexObject> Source_;

            public Enumerable(IEnumerable<IObnoDexObject> source)
            {
                Source_ = source;
            }

            #region IEnumerable<WrapperType> Members

            public IEnumerator<WrapperType> GetEnumerator()
            {
                // Each call gets a fresh enumerator from the source, so enumerating again repeats
                // whatever work the source does.
                return new Enumerator<WrapperType>(Source_.GetEnumerator());
            }

            #endregion

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            #endregion
        }

        internal class Enumerator<WrapperType> : IEnumerator<WrapperType>
            where WrapperType : IObnoDexObject
        {
            readonly IEnumerator<IObnoDexObject> Source_;

            public Enumerator(IEnumerator<IObnoDexObject> source)
            {
                Source_ = source;
            }

            #region IEnumerator<WrapperType> Members

            public WrapperType Current
            {
                // Casting here, not when the query runs, delays type errors until an item is read.
                get { return (WrapperType)Source_.Current; }
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                // Disposing forwards to the source enumerator, so any resources it holds are
                // released when a foreach ends.
                Source_.Dispose();
            }

            #endregion

            #region IEnumerator Members

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return Source_.MoveNext();
            }

            public void Reset()
            {
                Source_.Reset();
            }

            #endregion
        }
    }
}
