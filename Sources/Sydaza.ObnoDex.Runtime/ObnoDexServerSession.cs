/*
 * Implements ObnoDexSession on top of a DataSession. Each request looks up the registered wrapper
 * for the requested abstract type in the shared Wrappers factory, resolves that wrapper's metadata
 * class to a DataStorage in the data session, and wraps the returned DataObject. Single-object
 * calls go through CreateWrapper, which swaps null or mismatched data for a null object, while the
 * two Query methods create wrapper instances directly. The DataSession is disposed only if this
 * session created it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Sydaza.ObnoDex.Wrappers;
using Sydaza.ObnoDex.Runtime.Wrappers;

namespace Sydaza.ObnoDex.Runtime
{
    public class ObnoDexServerSession : ObnoDexSession
    {
        /// <summary>
        /// Static, so every session instance shares the same wrapper registry.
        /// </summary>
        public static readonly WrapperFactory<IObnoDexServerObject, ObnoDexServerSession, DataObject, ServerWrapperHelper> Wrappers
            = new WrapperFactory<IObnoDexServerObject, ObnoDexServerSession, DataObject, ServerWrapperHelper>();

        /// <summary>
        /// True only when this session created the DataSession; Dispose clears it so the data
        /// session is released at most once.
        /// </summary>
        private bool OwnDataSession_;
        private readonly DataSession DataSession_;

        public ObnoDexServerSession(DataSession dataSession)
        {
            DataSession_ = dataSession;
            OwnDataSession_ = false;
        }

        public ObnoDexServerSession(string applicationId, string userAccount)
        {
            // A data session created here is owned by this instance and released by Dispose.
            DataSession_ = new DataApplication(applicationId, null).CreateSession(userAccount);
            OwnDataSession_ = true;
        }

        public DataSession DataSession
        {
            get { return DataSession_; }
        }

        public WrapperType Get<WrapperType>(DataObject data)
        {
            return (WrapperType)CreateWrapper(Wrappers.Get(typeof(WrapperType)), data);
        }

        protected override IObnoDexObject AddNew(Type abstractWrapperType)
        {
            var wrapper = Wrappers.Get(abstractWrapperType);
            return CreateWrapper(wrapper, GetStorage(wrapper).AddNew());
        }

        protected override IObnoDexObject Get(Type abstractWrapperType, IObnoDexObject forObject)
        {
            var wrapper = Wrappers.Get(abstractWrapperType);
            // Reuses the data of another wrapper under a different wrapper type; forObject must
            // implement IObnoDexServerObject or the cast throws InvalidCastException.
            return CreateWrapper(wrapper, ((IObnoDexServerObject)forObject).Data);
        }

        protected override IObnoDexObject Get(Type abstractWrapperType, string id)
        {
            var wrapper = Wrappers.Get(abstractWrapperType);
            return CreateWrapper(wrapper, GetStorage(wrapper)[new DataId(id)]);
        }

        protected override IEnumerable<IObnoDexObject> Query(Type abstractWrapperType, ObnoDexLoadPlan loadPlan
            , string conditionText, params object[] conditionParameters)
        {
            var loadPlanText = loadPlan != null ? loadPlan.Text : null;
            var wrapper = Wrappers.Get(abstractWrapperType);

            var data = GetStorage(wrapper).Query(loadPlanText, conditionText, conditionParameters);

            var result = new IObnoDexObject[data.Count];
            // Wrappers are created eagerly for all rows, and without CreateWrapper, so rows are
            // wrapped exactly as the storage returned them.
            for (int i = 0; i < data.Count; i++)
            {
                result[i] = wrapper.CreateInstance(this, data[i]);
            }
            return result;
        }

        protected override IEnumerable<IObnoDexObject> Query(Type abstractWrapperType, int portionSize, out int count
            , ObnoDexLoadPlan loadPlan, string conditionText, params object[] conditionParameters)
        {
            var loadPlanText = loadPlan != null ? loadPlan.Text : null;
            var wrapper = Wrappers.Get(abstractWrapperType);

            // The out count is set by the storage call before this returns; the Select is lazy, so
            // wrappers are made during enumeration, and made anew on each enumeration.
            return GetStorage(wrapper).Query(portionSize, out count, loadPlanText, conditionText, conditionParameters)
                .Select<DataObject, IObnoDexObject>(dataObject => wrapper.CreateInstance(this, dataObject));
        }

        #region Internal

        public override void Dispose()
        {
            // A session built from an existing DataSession leaves it to its owner.
            if (DataSession_ != null && OwnDataSession_)
            {
                DataSession_.Dispose();
                OwnDataSession_ = false;
            }
        }

        private DataStorage GetStorage(Wrapper<ObnoDexServerSession, DataObject> wrapper)
        {
            return DataSession[GetClass(wrapper)];
        }

        internal MetadataClass GetClass(Wrapper<ObnoDexServerSession, DataObject> wrapper)
        {
            // Storage lookup needs a class name, which only wrappers bound through the
            // ObnoDexClass attribute carry.
            if (!wrapper.BoundToObnoDexClass)
            {
                throw new Exception(
                    string.Format(
                        "Невозможно определить реестровый класс, основываясь на типе объекта доступа \"{0}\", так как для указанного типа " +
                        "не задан атрибут \"ObnoDexClass\".", wrapper.AbstractType));
            }
            return DataSession.Application.Metadata.Classes.Need(wrapper.ClassName);
        }

        IObnoDexObject CreateWrapper(Wrapper<ObnoDexServerSession, DataObject> wrapper, DataObject data)
        {
            if (data == null)
            {
                data = DataSession_.UntypedNullObject;
            }

            if (wrapper.BoundToObnoDexClass)
            {
                // For example, a wrapper bound to class A that is given an object of class B, or
                // the untyped null object, receives A's storage null object instead.
                bool needCreateNillWrapper = data.IsUntypedNull || wrapper.ClassName != data.Class.Name;
                if (needCreateNillWrapper)
                {
                    data = GetStorage(wrapper).NullObject;
                }
            }

            return wrapper.CreateInstance(this, data);
        }

        #endregion
    }
}
