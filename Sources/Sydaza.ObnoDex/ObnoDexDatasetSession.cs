/*
 * A session backed by an in-memory DataSet. A shared WrapperFactory maps each access-object type
 * to a wrapper, and the wrapper's class name selects the DataTable whose rows it wraps. AddNew
 * appends a row, one Get overload finds a row by primary key, and the other rewraps another
 * object's row. Query substitutes its parameters into a DataTable.Select filter. CreateWrapper
 * drops any row whose table does not match the wrapper's class, so such a wrapper ends up over a
 * null row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Sydaza.ObnoDex.Dataset.Wrappers;
using Sydaza.ObnoDex.Wrappers;
using Sydaza.Utils;

namespace Sydaza.ObnoDex
{
    public class ObnoDexDatasetSession : ObnoDexSession
    {
        /// <summary>
        /// Static, so all sessions share the same wrappers.
        /// </summary>
        static readonly WrapperFactory<IObnoDexDatasetObject, ObnoDexDatasetSession, DataRow, DatasetWrapperHelper> Wrappers
            = new WrapperFactory<IObnoDexDatasetObject, ObnoDexDatasetSession, DataRow, DatasetWrapperHelper>();

        public readonly DataSet Data;

        public ObnoDexDatasetSession(DataSet data)
        {
            Data = data;
        }

        public WrapperType Get<WrapperType>(DataRow data) where WrapperType : IObnoDexObject
        {
            // Public so that DatasetWrapperHelper.GetLinkProperty can wrap parent rows. data may
            // be null.
            return (WrapperType) CreateWrapper(Wrappers.Get(typeof(WrapperType)), data);
        }

        protected override IObnoDexObject AddNew(Type abstractWrapperType)
        {
            var wrapper = Wrappers.Get(abstractWrapperType);
            // Rows.Add() with no values appends a row filled with column defaults; its RowState is
            // Added.
            return CreateWrapper(wrapper, GetTable(wrapper).Rows.Add());
        }

        protected override IObnoDexObject Get(Type abstractWrapperType, IObnoDexObject forObject)
        {
            var wrapper = Wrappers.Get(abstractWrapperType);
            // Rewraps the same row under another type. If that type's table differs from the row's
            // table, the result wraps no row.
            return CreateWrapper(wrapper, ((IObnoDexDatasetObject)forObject).Data);
        }

        protected override IObnoDexObject Get(Type abstractWrapperType, string id)
        {
            var wrapper = Wrappers.Get(abstractWrapperType);
            // Rows.Find needs a primary key on the table. When no row has this id it returns null,
            // which yields a null-object wrapper.
            return CreateWrapper(wrapper, GetTable(wrapper).Rows.Find(id));
        }

        protected override IEnumerable<IObnoDexObject> Query(Type abstractWrapperType, ObnoDexLoadPlan loadPlan
            , string conditionText, params object[] conditionParameters)
        {
            int count;
            // Delegates to the overload below and discards the row count.
            return Query(abstractWrapperType, 1, out count, loadPlan, conditionText, conditionParameters);
        }

        protected override IEnumerable<IObnoDexObject> Query(Type abstractWrapperType, int portionSize, out int count
            , ObnoDexLoadPlan loadPlan, string conditionText, params object[] conditionParameters)
        {
            var wrapper = Wrappers.Get(abstractWrapperType);
            // параметры "?" подставляются в условие значениями в записи выражений DataTable
            int index = 0;
            foreach (var parameter in conditionParameters)
            {
                // FindQuestionMarkInSql places index on the next marker at or after index. If no
                // marker is found, the remaining parameters are ignored.
                if (!StrUtils.FindQuestionMarkInSql(conditionText, index, ref index))
                    break;
                var code = Convert.GetTypeCode(parameter);
                // Dates become #...# literals and null or DBNull becomes NULL. Strings, chars and
                // other objects are quoted with doubled apostrophes, and numbers use invariant
                // text. For example, "Name = ?" with O'Neil becomes "Name = 'O''Neil'".
                var value = code == TypeCode.DateTime ? "#" + Convert.ToString(parameter, CultureInfo.InvariantCulture) + "#"
                    : code == TypeCode.Empty || code == TypeCode.DBNull ? "NULL"
                    : code == TypeCode.String || code == TypeCode.Char || code == TypeCode.Object ? "'" + parameter.ToString().Replace("'", "''") + "'"
                    : Convert.ToString(parameter, CultureInfo.InvariantCulture);
                conditionText = conditionText.Remove(index, 1).Insert(index, value);
                // Skips past the inserted text so that a "?" inside a substituted value is never
                // taken for a marker.
                index += value.Length;
            }
            var data = GetTable(wrapper).Select(conditionText);

            var result = new List<IObnoDexObject>();
            foreach (var dataObject in data)
            {
                result.Add(CreateWrapper(wrapper, dataObject));
            }
            // All matching rows are wrapped in one list, and count is the number of rows matched.
            count = result.Count;
            return result;
        }

        internal DataTable GetTable(Wrapper<ObnoDexDatasetSession, DataRow> wrapper)
        {
            // A wrapper type without ObnoDexClassAttribute has no class name, so no table can be
            // chosen for it.
            if (!wrapper.BoundToObnoDexClass)
            {
                throw new Exception(
                    string.Format(
                        "Невозможно определить таблицу, основываясь на типе объекта доступа \"{0}\", так как для указанного типа " +
                        "не задан атрибут \"ObnoDexClass\".", wrapper.AbstractType));
            }
            // Tables[name] returns null when the DataSet has no such table.
            return Data.Tables[wrapper.ClassName];
        }

        IObnoDexObject CreateWrapper(Wrapper<ObnoDexDatasetSession, DataRow> wrapper, DataRow data)
        {
            // For example, rewrapping an Order row as a type bound to a Customer table gives a
            // wrapper over no row rather than over the wrong table.
            if (data != null && wrapper.BoundToObnoDexClass && wrapper.ClassName != data.Table.TableName)
            {
                data = null;
            }
            return wrapper.CreateInstance(this, data);
        }

        #region Sessnio Interface

        /// <summary>
        /// Does nothing, so the DataSet is left to whoever created it.
        /// </summary>
        public override void Dispose()
        {
        }

        #endregion
    }
}
