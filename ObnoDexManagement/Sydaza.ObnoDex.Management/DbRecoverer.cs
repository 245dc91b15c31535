/*
 * Finds and repairs rows whose association column refers to records missing from the target table,
 * using SQL generated straight against the tables. Check walks a class's associations and collects
 * the broken rows into a caller-owned BrokenLinkList through FillBrokenLinkList. For
 * selector-based associations it also collects rows with an unknown selector value, and it can
 * repair those selectors through RepairBrokenRefSelectors and UpdateRefSelectors.
 * SetBrokenAssociationToNull takes such a list and clears each listed link column.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sydaza.ObnoDex.Runtime;
using Sydaza.InDbs;
using System.Data;
using System.Collections;

namespace Sydaza.ObnoDex.Management
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in other application domains use an instance
    /// by reference.
    /// </summary>
    public class DbRecoverer: MarshalByRefObject
    {
        private DataApplication FApp;

        public DbRecoverer(DataApplication app)
        {
            FApp = app;
        }

        /// <summary>
        /// Doubles single quotes so a value stays inside a quoted SQL literal, e.g. O'Neil becomes
        /// O''Neil; null stays null, and string.Format inserts it as nothing.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Column 0 is read as the row id and column 1 as the stored reference, with DBNull
        /// becoming a null RefId; each row adds one BrokenLink.
        /// </summary>
        private void FillBrokenLinkList(IDataReader dataReader, MetadataAssociation ass, MetadataClass refClass, ref BrokenLinkList brokenLinks)
        {
            while (dataReader.Read())
            {
                string id = dataReader.GetString(0);
                object val = dataReader.GetValue(1);
                string refId = (val == DBNull.Value) || (val == null) ? null : val.ToString();
                brokenLinks.Add(new BrokenLink(id, ass, refClass, refId));
            }
            dataReader.Close();
        }
        
        /// <summary>
        /// Appends to brokenLinks without clearing it. The count is zeroed first and summed over
        /// every selector-based association when repair is requested.
        /// </summary>
        public void Check(MetadataClass metadataClass, BrokenLinkList brokenLinks, bool fixBrokenRefSelectors, out int fixedRefSelectorsCount)
        {

            fixedRefSelectorsCount = 0;
            using (DataSession session = FApp.CreateSession())
            {
                for (int i = 0; i < metadataClass.Associations.Count; i++)
                {
                    MetadataAssociation ass = metadataClass.Associations[i];
                    if (ass.Selector == null)
                    {


                        // Without a selector the association has one target, taken from its first
                        // ref; a non-empty value missing from that class's id column counts as
                        // broken.
                        MetadataClass refClass = ass.Refs[0].RefClass;

                        using (InDbCommand com = session.Db.CreateCommand(
                            string.Format(
                            @"SELECT [{0}], [{1}]  FROM [{2}] WHERE [{1}] NOT IN (SELECT [{3}] FROM [{4}]) AND ([{1}] IS NOT NULL AND [{1}] <> '')",
                                metadataClass.IDProperty.DataField,
                                ass.Property.DataField,
                                metadataClass.DataTable,
                                refClass.IDProperty.DataField,
                                refClass.DataTable)))
                        using (IDataReader reader = com.ExecuteReader())
                            FillBrokenLinkList(reader, ass, refClass, ref brokenLinks);
                    }
                    else
                    {
                        // Цикл по всем ссылкам данной ассоциаци (по ссылкам по значениям селектора)
                        for (int refIdx = 0; refIdx < ass.Refs.Count; refIdx++)
                        {
                            // Each ref pairs a selector value with a target class, so only rows
                            // carrying that selector value are checked against that class's ids.
                            MetadataAssociationRef assRef = ass.Refs[refIdx];

                            using (InDbCommand com = session.Db.CreateCommand(
                                string.Format(
                                @"SELECT [{0}], [{1}] FROM [{2}]  WHERE ([{1}] IS NOT NULL AND [{1}] <> '') AND [{3}] = '{4}'  AND [{1}] NOT IN (SELECT [{5}] FROM [{6}]) ",
                                    metadataClass.IDProperty.DataField,
                                    ass.Property.DataField,
                                    metadataClass.DataTable,
                                    ass.Selector.DataField,
                                    EscapeSqlString(assRef.SelectorValue),
                                    assRef.RefClass.IDProperty.DataField,
                                    assRef.RefClass.DataTable)))
                            using (IDataReader reader = com.ExecuteReader())
                                FillBrokenLinkList(reader, ass, assRef.RefClass, ref brokenLinks);
                        }
                        
                        // Gathers rows whose selector is null or matches no ref value, so no
                        // target class can be chosen and RefClass stays null.
                        BrokenLinkList refSelectorLinks = new BrokenLinkList();
                        
                        // Builds the quoted IN list from every ref's selector value, e.g. refs A
                        // and B give 'A', 'B'.
                        string inStatement = "'" + EscapeSqlString(ass.Refs[0].SelectorValue) + "'";
                        for (int refSelIdx = 1; refSelIdx < ass.Refs.Count; refSelIdx++)
                            inStatement += ", '" + EscapeSqlString(ass.Refs[refSelIdx].SelectorValue) + "'";

                        using (InDbCommand selectorCom = session.Db.CreateCommand(
                            string.Format(
                            @"SELECT [{0}], [{1}] FROM [{2}] WHERE ([{1}] IS NOT NULL AND [{1}] <> '') AND ([{3}] NOT IN ({4}) OR [{3}] IS NULL)",
                                metadataClass.IDProperty.DataField,
                                ass.Property.DataField,
                                metadataClass.DataTable,
                                ass.Selector.DataField,
                                inStatement)))
                        using (IDataReader reader = selectorCom.ExecuteReader())
                            FillBrokenLinkList(reader, ass, null, ref refSelectorLinks);

                        if (fixBrokenRefSelectors)
                        {
                            // Repair removes the fixed entries from refSelectorLinks, so only
                            // unrepaired ones reach brokenLinks.
                            fixedRefSelectorsCount += RepairBrokenRefSelectors(refSelectorLinks);
                        }
                        brokenLinks.AddRange(refSelectorLinks);
                    }
                }
            }
        }


        /// <summary>
        /// Runs one UPDATE per link against the table and column of that link's own association, so
        /// the list may mix classes.
        /// </summary>
        public void SetBrokenAssociationToNull(BrokenLinkList links)
        {
            using (DataSession session = FApp.CreateSession())
            {
                for (int i = 0; i < links.Count; i++)
                {
                    BrokenLink link = links[i];
                    MetadataClass metadataClass = link.Association.Class;

                    using (InDbCommand com = session.Db.CreateCommand(
                        string.Format(
                        @"UPDATE [{0}] SET [{1}] = NULL WHERE [{2}] = '{3}'",
                        metadataClass.DataTable,
                        link.Association.Property.DataField,
                        metadataClass.IDProperty.DataField,
                        EscapeSqlString(link.Id)
                        )))
                        com.Execute();
                }
            }
        }


        /// <summary>
        /// Goes through each ref in order, loads all of its target ids and reassigns the selector
        /// of every remaining link whose RefId is among them. A link matched by an earlier ref is
        /// removed, so it is never tried against later refs. Returns how many links were removed.
        /// </summary>
        private int RepairBrokenRefSelectors(BrokenLinkList links)
        {
            
            int linksCount = links.Count;

            // Returns before links[0] is read; every link is taken to share the first link's
            // association.
            if (links.Count == 0)
                return 0;

            MetadataAssociation ass = links[0].Association;
 
            using (DataSession session = FApp.CreateSession())
            {
                for (int refIdx = 0; refIdx < ass.Refs.Count; refIdx++)
                {
                    MetadataAssociationRef assRef = ass.Refs[refIdx];

                    Hashtable refIdsValueTable = new Hashtable();

                    string refIdSql = string.Format("SELECT [{0}] FROM [{1}]", assRef.RefClass.IDProperty.DataField, assRef.RefClass.DataTable);

                    using (InDbCommand com = session.Db.CreateCommand(refIdSql))
                    {
                        using (IDataReader reader = com.ExecuteReader())
                            while (reader.Read())
                                refIdsValueTable.Add(reader.GetString(0), null);
                    }

                    int i = 0;
                    string ids = string.Empty;
                    // Walks backwards so RemoveAt does not shift indexes still to be visited.
                    for (int linkIdx = links.Count - 1; linkIdx >= 0; linkIdx--)
                    {
                        BrokenLink link = links[linkIdx];
                        if (refIdsValueTable.ContainsKey(link.RefId))
                        {
                            // Batches 500 ids per UPDATE. At i = 0 the empty ids string makes the
                            // call do nothing; at i = 500 the first 500 are written and a new
                            // batch starts with the current id.
                            if (i % 500 == 0)
                            {
                                UpdateRefSelectors(session.Db, ass, assRef, ids);
                                ids = "'" + EscapeSqlString(link.Id) + "'";
                            }
                            else
                            {
                                ids += ", '" + EscapeSqlString(link.Id) + "'"; 
                            }
                            
                            // Удаляем это запись из списка - при обработке следующей ссылки, ее не будем обрабатывать
                            links.RemoveAt(linkIdx);
                            i++;
                        }
                    }
                    // Flushes the last partial batch; an empty one is skipped.
                    UpdateRefSelectors(session.Db, ass, assRef, ids);
                }
            }
            return linksCount - links.Count;
        }


        /// <summary>
        /// Sets the selector column to this ref's value for rows whose ids are in the already
        /// quoted list.
        /// </summary>
        private void UpdateRefSelectors(InDbDatabase db, MetadataAssociation ass, MetadataAssociationRef assRef, string ids)
        {
            if (ids == string.Empty) 
                return;

            string sql = string.Format(
            @"UPDATE [{0}] SET [{1}] = '{2}' WHERE [{3}] IN ({4})",
                ass.Class.DataTable,
                ass.Selector.DataField,
                EscapeSqlString(assRef.SelectorValue),
                ass.Class.IDProperty.DataField,
                ids
            );

            using (InDbCommand com = db.CreateCommand(sql))
                com.Execute();
        }
    }
}
