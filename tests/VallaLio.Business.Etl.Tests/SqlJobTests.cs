/*
 * Runs Transform jobs from SqlSource to SqlDestination over the fixture's Source and Target
 * databases, then checks results by reading the target tables back. Source and Destination build a
 * fresh endpoint for each use. Each test creates its own tables because the fixture, and so its
 * databases, is shared by the StandIn collection. Several tests give the source and the
 * destination the same batch and set sizes so that reading and committing proceed in the same
 * sets.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using VallaLio.Business.Etl.Domain.Etl;
using VallaLio.Business.Etl.Domain.Etl.Sql;
using VallaLio.Business.Etl.Service.Etl;
using Xunit;

namespace VallaLio.Business.Etl.Tests
{
    /// <summary>
    /// The ETL jobs through SqlSource, Transform and SqlDestination against the SQL Server stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class SqlJobTests
    {
        private readonly StandInFixture db;

        /// <summary>
        /// xUnit passes in the single collection fixture, so every test here talks to the same
        /// server.
        /// </summary>
        public SqlJobTests(StandInFixture db)
        {
            this.db = db;
        }

        private SqlSource Source()
        {
            return new SqlSource().Connection(db.ConnectionString("Source"));
        }

        private SqlDestination Destination(string table)
        {
            // The table is addressed in the "dbo" schema.
            return new SqlDestination().Connection(db.ConnectionString("Target")).ToTable(table, "dbo");
        }

        [Fact]
        public void CopiesRowsFromQueryTableAndStoredProcedure()
        {
            db.People("Source", "Copy", 1, 2, 3, 4);
            db.Run("Source", "CREATE PROCEDURE CopyProc AS SELECT Id, Name FROM Copy WHERE Id > 3");
            // The target column FullName differs from the source column Name, so the mapping has
            // to rename it.
            db.Run("Target", "CREATE TABLE CopyByQuery (Id INTEGER PRIMARY KEY, FullName TEXT)");
            db.People("Target", "CopyByTable");
            db.People("Target", "CopyByProc");

            // SetBoundaries fills @LowerBoundary and @UpperBoundary with "1" and "3", which
            // selects ids 2 and 3.
            var query = Source().FromQuery("SELECT Id, Name FROM Copy WHERE Id > @LowerBoundary AND Id <= @UpperBoundary").SetBoundaries("1", "3");
            // The converter upper-cases each value, so "n2" arrives as "N2" in FullName.
            new Transform(query, Destination("CopyByQuery")).Map("Id").Map("Name", "FullName", v => v.ToString().ToUpper()).Execute();
            new Transform(Source().FromTable("Copy"), Destination("CopyByTable")).Map("Id").Map("Name").Execute();
            new Transform(Source().FromStoredProcedure("CopyProc"), Destination("CopyByProc")).Map("Id").Map("Name").Execute();

            Assert.Equal(new[] { "2|N2", "3|N3" }, db.Rows("Target", "SELECT Id, FullName FROM CopyByQuery ORDER BY Id"));
            Assert.Equal(4, db.Rows("Target", "SELECT Id FROM CopyByTable").Count);
            Assert.Equal(new[] { "4|n4" }, db.Rows("Target", "SELECT Id, Name FROM CopyByProc"));
            // TotalRows counts the two rows the bounded query returned.
            Assert.Equal(2, query.TotalRows);
        }

        [Fact]
        public void ReadsSetBySetUpToTheBatchSize()
        {
            db.People("Source", "Sets", 1, 2, 3, 4, 5);
            db.People("Target", "SetsFromStart");
            db.People("Target", "SetsFromOffset");
            db.People("Target", "SetsByPlaceholders");
            db.People("Target", "SetsWithoutBatch");

            // A batch of 4 in sets of 2 reads two sets and stops, so only ids 1 to 4 are loaded.
            // TotalRows still reports all five query rows.
            var fromStart = Source().FromQuery("SELECT Id, Name FROM Sets ORDER BY Id").ProcessBatchSize(4, 2);
            new Transform((ISource)fromStart, (IDestination)Destination("SetsFromStart").ProcessBatchSize(4, 2)).Map("Id").Map("Name").Execute();

            // From row 2 the second set has only row 5, which commits as the last row.
            var fromOffset = Source().FromQuery("SELECT Id, Name FROM Sets ORDER BY Id").ProcessBatchSize(4, 2).SetRowOffset(2);
            new Transform((ISource)fromOffset, (IDestination)Destination("SetsFromOffset").ProcessBatchSize(4, 2).SetRowOffset(2)).Map("Id").Map("Name").Execute();

            // The query pages itself through the {OFFSET-RECORD} and {TOTAL-RECORD} placeholders,
            // which the source fills in. With descending order, a batch of 2 and a set size of 1,
            // only ids 5 and 4 arrive.
            var byPlaceholders = Source().FromQuery("SELECT Id, Name FROM Sets ORDER BY Id DESC OFFSET {OFFSET-RECORD} ROWS FETCH NEXT {TOTAL-RECORD} ROWS ONLY").ProcessBatchSize(2, 1);
            new Transform((ISource)byPlaceholders, Destination("SetsByPlaceholders")).Map("Id").Map("Name").Execute();

            // Without a batch size each set still commits.
            new Transform(Source().FromTable("Sets"), (IDestination)Destination("SetsWithoutBatch").ProcessBatchSize(0, 2)).Map("Id").Map("Name").Execute();

            Assert.Equal(new[] { "1", "2", "3", "4" }, db.Rows("Target", "SELECT Id FROM SetsFromStart ORDER BY Id"));
            Assert.Equal(5, ((SqlSource)fromStart).TotalRows);
            Assert.Equal(new[] { "3", "4", "5" }, db.Rows("Target", "SELECT Id FROM SetsFromOffset ORDER BY Id"));
            Assert.Equal(new[] { "4", "5" }, db.Rows("Target", "SELECT Id FROM SetsByPlaceholders ORDER BY Id"));
            Assert.Equal(5, db.Rows("Target", "SELECT Id FROM SetsWithoutBatch").Count);
        }

        [Fact]
        public void FailingSetRollsBackAloneAndKeepsTheSetsBefore()
        {
            db.People("Source", "Failing", 1, 2, 3, 4, 5, 6);
            // The target already holds Id 4, so the second of the three sets (rows 3 and 4) fails
            // on the primary key.
            db.People("Target", "FailingCopy", 4);

            var src = Source().FromQuery("SELECT Id, Name FROM Failing ORDER BY Id").ProcessBatchSize(6, 2);
            var t = new Transform((ISource)src, (IDestination)Destination("FailingCopy").ProcessBatchSize(6, 2)).Map("Id").Map("Name");

            Assert.Throws<SqlException>(() => t.Execute());
            // The first set stays committed. The second set is rolled back, including row 3, and
            // the third never runs, leaving 1, 2 and the pre-existing 4.
            Assert.Equal(new[] { "1", "2", "4" }, db.Rows("Target", "SELECT Id FROM FailingCopy ORDER BY Id"));
        }

        [Fact]
        public void UpdatesAndDeletesByPrimaryKeyOrByTheGivenColumns()
        {
            db.People("Source", "Changes", 1, 2, 3);
            db.Run("Target", "CREATE TABLE ByKey (Id INTEGER PRIMARY KEY, Name TEXT)");
            db.Run("Target", "CREATE TABLE ByColumns (Id INTEGER PRIMARY KEY, Name TEXT, Code TEXT)");
            foreach (var id in new[] { 1, 2, 3 })
            {
                db.Run("Target", "INSERT INTO ByKey (Id, Name) VALUES (@p0, 'old')", id);
                // The ByColumns ids are 11 to 13, so no source Id matches them. Their Code values
                // n1 to n3 match the source Name values instead.
                db.Run("Target", "INSERT INTO ByColumns (Id, Name, Code) VALUES (@p0, 'old', @p1)", id + 10, "n" + id);
            }

            // One set of three rows: the delete runs inside the set's transaction and commits it.
            new Transform(Source().FromTable("Changes"), (IDestination)Destination("ByKey").ProcessBatchSize(3, 3)).Map("Id").Map("Name")
                .DetermineOperation((row, src) => (long)row["Id"] == 3 ? RowOperation.Delete : RowOperation.Update)
                .Execute();
            // Name is the column to update and Code is the column to match on. This is the
            // update-where list that RuleTests shows staying null when not given.
            var byColumns = Destination("ByColumns").SetUpdateColumns("Name", "Code");
            // Source row 2 carries Code "n2", so only target row 12 is updated, and its Name
            // becomes the constant "new".
            new Transform(Source().FromQuery("SELECT Id, Name, Name AS Code FROM Changes WHERE Id = 2"), (IDestination)byColumns)
                .Map("Id").Map("Name", "Name", v => "new").Map("Code")
                .DetermineOperation((row, src) => RowOperation.Update)
                .Execute();

            // Rows 1 and 2 have their 'old' Name replaced by n1 and n2, and row 3 is deleted. The
            // long cast matches the type in which the INTEGER column is read.
            Assert.Equal(new[] { "1|n1", "2|n2" }, db.Rows("Target", "SELECT Id, Name FROM ByKey ORDER BY Id"));
            Assert.Equal(new[] { "11|old", "12|new", "13|old" }, db.Rows("Target", "SELECT Id, Name FROM ByColumns ORDER BY Id"));
        }

        [Fact]
        public void DestinationOptionsRunAroundTheLoad()
        {
            db.People("Source", "Options", 1, 2);
            // The target holds Id 7 beforehand. DeleteFirst(true) has to remove it, because only
            // ids 1 and 2 remain afterwards.
            db.People("Target", "OptionsCopy", 7);
            db.Run("Target", "CREATE TABLE OptionsAudit (Step TEXT)");

            // PreTransform runs before the load and PostTransform after it, so the post step
            // counts the two loaded rows. The post step's || is string concatenation in this
            // server's SQL.
            var dst = Destination("OptionsCopy").DeleteFirst(true).IdentityInsert()
                .PreTransform(conn => new SqlCommand("INSERT INTO OptionsAudit (Step) VALUES ('pre')", conn).ExecuteNonQuery())
                .PostTransform(conn => new SqlCommand("INSERT INTO OptionsAudit (Step) SELECT 'post ' || COUNT(*) FROM OptionsCopy", conn).ExecuteNonQuery())
                .InsertWithCommand((conn, row) =>
                {
                    // The command built here replaces the default insert for every row, so each
                    // Name gains the "custom " prefix.
                    var cmd = new SqlCommand("INSERT INTO OptionsCopy (Id, Name) VALUES (@Id, @Name)", conn);
                    cmd.Parameters.AddWithValue("@Id", row["Id"]);
                    cmd.Parameters.AddWithValue("@Name", "custom " + row["Name"]);
                    return cmd;
                });
            new Transform(Source().FromTable("Options"), dst).Map("Id").Map("Name").Execute();

            Assert.Equal(new[] { "1|custom n1", "2|custom n2" }, db.Rows("Target", "SELECT Id, Name FROM OptionsCopy ORDER BY Id"));
            // The audit rows "pre" and then "post 2" show the order of the two hooks.
            Assert.Equal(new[] { "pre", "post 2" }, db.Rows("Target", "SELECT Step FROM OptionsAudit"));
        }

        [Fact]
        public void GivesTheFieldNamesOfAQueryAndOfATable()
        {
            db.People("Source", "Fields");
            db.Run("Target", "CREATE TABLE FieldsCopy (Id INTEGER PRIMARY KEY, Code TEXT, Name TEXT)");

            // Query fields come back in SELECT order and table fields in declared column order.
            Assert.Equal(new[] { "Name", "Id" }, Source().FromQuery("SELECT Name, Id FROM Fields").GetFieldNames());
            Assert.Equal(new[] { "Id", "Code", "Name" }, Destination("FieldsCopy").GetFieldNames());

            // A caller's open connection stays usable afterwards.
            using (var conn = new SqlConnection(db.ConnectionString("Source")))
            {
                conn.Open();
                // Here the source is given an already open connection instead of a connection
                // string.
                Assert.Equal(new[] { "Id", "Name" }, new SqlSource().Connection(conn).FromTable("Fields").GetFieldNames());
                // The count on the same connection still succeeds after GetFieldNames. It is 0 as
                // a long because Fields has no rows.
                Assert.Equal(0L, new SqlCommand("SELECT COUNT(*) FROM Fields", conn).ExecuteScalar());
            }
        }

        [Fact]
        public void MissingSourceFieldFailsWithTheRowPosition()
        {
            db.People("Source", "Missing", 1);
            db.People("Target", "MissingCopy");

            // "Nombre" is not a column of the source table, so mapping it fails on the first row
            // read.
            var t = new Transform(Source().FromTable("Missing"), Destination("MissingCopy")).Map("Id").Map("Nombre");

            // A plain Exception is thrown, and its message carries the row number 1.
            Assert.Equal("Error en fila 1", Assert.Throws<Exception>(() => t.Execute()).Message);
        }
    }
}
