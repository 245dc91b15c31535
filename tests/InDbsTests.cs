/*
 * Exercises InDbDatabase on a temporary SQLite file. NewDatabase builds table T keyed on OID, with
 * one column for each DataType the tests use. Each test disposes the database when done. The first
 * test writes through positional ? parameters and reads the values back by ordinal and by name.
 * The second checks nested transactions, adding columns through ApplyChanges on an existing table,
 * and TableExists.
 */
using System;
using System.Data;
using System.IO;
using Sydaza.InDbs;
using Xunit;

namespace ObnoDex.Tests
{
    // Sydaza.InDbs over SQLite: T-SQL style names, "?" parameters, types read back as the callers read them.
    public class InDbsTests
    {
        private static InDbDatabase NewDatabase()
        {
            // A new file name per call keeps the tests from sharing a database.
            string file = Path.Combine(Path.GetTempPath(), "indbs-" + Guid.NewGuid().ToString("N") + ".db");
            InDbDatabase db = new InDbDatabase("Data Source=" + file);
            InDbTableDef table = db.NewTable("T");
            table.AddNewFieldDef("OID", DataType.String, 12);
            // PrimaryKey takes the index that AddNewIndexDef returns, so OID is the key used by
            // the WHERE lookups below.
            table.PrimaryKey = table.AddNewIndexDef("OID");
            table.AddNewFieldDef("Flag", DataType.Bool);
            table.AddNewFieldDef("At", DataType.DateTime);
            table.AddNewFieldDef("N", DataType.MetaInteger);
            table.AddNewFieldDef("Note", DataType.Memo);
            table.AddNewFieldDef("Sum", DataType.MetaCurrency);
            // The definition reaches the file here; it is then queried by name.
            table.ApplyChanges();
            return db;
        }

        [Fact]
        public void ParametersRoundTripByPosition()
        {
            using (InDbDatabase db = NewDatabase())
            {
                DateTime at = new DateTime(2026, 3, 5, 14, 7, 9);
                // Each ? is bound by position to the DataType listed in the same place after the
                // SQL.
                using (InDbCommand insert = db.CreateCommand("INSERT INTO [T] ([OID], [Flag], [At], [N], [Note], [Sum]) VALUES (?, ?, ?, ?, ?, ?)",
                    DataType.String, DataType.Bool, DataType.DateTime, DataType.MetaInteger, DataType.Memo, DataType.MetaCurrency))
                {
                    // A value that is not a string is stored through ToString, DBNull.Value stores
                    // NULL, and the decimal goes into the MetaCurrency column.
                    insert.Execute(new IdLike("A00000000001"), true, at, 42, DBNull.Value, 12.5m);
                    // A plain null for Sum is accepted as well as DBNull.Value.
                    insert.Execute("A00000000002", false, DBNull.Value, 7, "текст", null);
                }
                // DataType.Var lets the one parameter take a string here; the SELECT list is in a
                // different order from the insert, so ordinals follow the SELECT.
                using (InDbCommand select = db.CreateCommand("SELECT [Flag], [At], [N], [Note], [OID], [Sum] FROM [T] WHERE [OID] = ?", DataType.Var))
                {
                    using (IDataReader reader = select.ExecuteReader("A00000000001"))
                    {
                        Assert.True(reader.Read());
                        Assert.True(reader.GetBoolean(0));
                        // GetValue gives the typed value the column was declared with, here a
                        // bool, as it later does for DateTime and decimal.
                        Assert.Equal(true, reader.GetValue(0));
                        Assert.Equal(at, reader.GetDateTime(1));
                        Assert.Equal(at, reader.GetValue(1));
                        // GetOrdinal resolves N to its place in the SELECT list, ordinal 2.
                        Assert.Equal(42, reader.GetInt32(reader.GetOrdinal("N")));
                        Assert.True(reader.IsDBNull(3));
                        Assert.Equal("A00000000001", reader.GetString(4));
                        Assert.Equal(12.5m, reader.GetValue(5));
                        Assert.False(reader.Read());
                    }
                    using (IDataReader reader = select.ExecuteReader("A00000000002"))
                    {
                        Assert.True(reader.Read());
                        Assert.False(reader.GetBoolean(0));
                        Assert.True(reader.IsDBNull(1));
                        Assert.Equal("текст", reader.GetString(3));
                    }
                }
            }
        }

        [Fact]
        public void RollbackUndoesNestedWorkAndColumnsAreAdded()
        {
            using (InDbDatabase db = NewDatabase())
            {
                // Two Begins nest: the inner Commit only closes the inner level, and the outer
                // Rollback then discards row X as well.
                db.BeginTransaction();
                db.BeginTransaction();
                db.Execute("INSERT INTO [T] ([OID]) VALUES ('X')");
                db.CommitTransaction();
                db.RollbackTransaction();
                // A new transaction after the rollback commits on its own, so Y is the only row
                // left.
                db.BeginTransaction();
                db.Execute("INSERT INTO [T] ([OID]) VALUES ('Y')");
                db.CommitTransaction();
                Assert.Equal("Y", Scalar(db, "SELECT group_concat([OID]) FROM [T]"));
                // With no transaction open, CommitTransaction throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => db.CommitTransaction());

                // Defining T again with an extra field and applying it adds the Extra column to
                // the existing table instead of failing.
                InDbTableDef table = db.NewTable("T");
                table.AddNewFieldDef("OID", DataType.String, 12);
                table.AddNewFieldDef("Extra", DataType.String, 20);
                table.ApplyChanges();
                db.Execute("UPDATE [T] SET [Extra] = 'e'");
                Assert.Equal("e", Scalar(db, "SELECT [Extra] FROM [T]"));
                // TableExists matches the name without regard to case.
                Assert.True(db.TableExists("t"));
                Assert.False(db.TableExists("U"));
            }
        }

        /// <summary>
        /// Gives the first column of the first row, or null when the query returns no row.
        /// </summary>
        private static object Scalar(InDbDatabase db, string sql)
        {
            using (InDbCommand command = db.CreateCommand(sql))
            using (IDataReader reader = command.ExecuteReader())
                return reader.Read() ? reader.GetValue(0) : null;
        }

        // An object that is neither a string nor a primitive (as DataId): stored by ToString().
        private class IdLike
        {
            private readonly string FText;
            public IdLike(string text) { FText = text; }
            public override string ToString() { return FText; }
        }
    }
}
