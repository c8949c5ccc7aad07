/*
 * Tests EtlOperationService on operations kept in an in-memory DataContext, with their queries
 * running against the Source and Target databases set up by StandInFixture. Operation builds an
 * operation whose validity window spans yesterday to tomorrow and registers it in the context. Run
 * passes the operation's DTO to ExecuteOperation, treating every row as an insert, and then reads
 * the newest execution back from the entity. Because the assertions read the entity rather than
 * the DTO, they see only what the service has written into the shared context. The tests cover
 * active-operation lookup, resuming by id limits, recovery after a failure, full-table and date
 * modes, and the start-day rule.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using VallaLio.Business.Etl.Domain.EtlContext;
using VallaLio.Business.Etl.Service.Etl;
using VallaLio.Seed.NLayer.Data;
using Xunit;

namespace VallaLio.Business.Etl.Tests
{
    /// <summary>
    /// Stored operations run through EtlOperationService with the in-memory DataContext and the SQL Server stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class EtlOperationServiceTests
    {
        /// <summary>
        /// The fixture is shared across the StandIn collection, so created tables persist between
        /// tests; each test therefore uses its own table names.
        /// </summary>
        private readonly StandInFixture db;
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test starts with an
        /// empty context.
        /// </summary>
        private readonly DataContext context = new DataContext();
        private readonly EtlOperationService service;

        public EtlOperationServiceTests(StandInFixture db)
        {
            this.db = db;
            service = new EtlOperationService(context);
        }

        /// <summary>
        /// By default the operation runs in id-limit mode. BatchSize 4 with SetSize 2 gives two
        /// sets per batch. "Source" and "Target" are the app-setting names that the fixture points
        /// at its databases.
        /// </summary>
        private EtlOperation Operation(string name, string fromQuery, string toTable, bool idLimits = true, bool fullTable = false)
        {
            var now = DateTimeOffset.UtcNow;
            var operation = new EtlOperation
            {
                Name = name,
                CreatedDate = now,
                ActivatedDate = now,
                ValidSinceDate = now.AddDays(-1),
                ValidToDate = now.AddDays(1),
                Executions = new List<EtlOperationExecution>(),
                Config = new EtlOperationConfig
                {
                    IdLimits = idLimits,
                    FullTable = fullTable,
                    FromQuery = fromQuery,
                    ToTable = toTable,
                    Mappings = "Id,Name",
                    BatchSize = 4,
                    SetSize = 2,
                    InputConnStr = "Source",
                    OutputConnStr = "Target"
                }
            };
            // The operation must be added before the service is called so that the service can
            // find it. Tests can change the returned entity afterwards, before querying.
            context.Add(operation);
            return operation;
        }

        private EtlOperationExecution Run(EtlOperation operation)
        {
            service.ExecuteOperation(operation.ToDto(), (row, src) => RowOperation.Insert);
            // FirstOrDefault yields null when the service recorded no execution, as the OtherDay
            // case expects.
            return operation.Executions.OrderByDescending(e => e.Started).FirstOrDefault();
        }

        [Fact]
        public void FindsTheActiveOperations()
        {
            Operation("Active", null, null);
            // Each of the other three operations breaks one rule: it has a deactivation date, it
            // has no activation date, or its ValidToDate is already past when queried.
            Operation("Deactivated", null, null).DeactivatedDate = DateTimeOffset.UtcNow;
            Operation("NotActivated", null, null).ActivatedDate = null;
            Operation("Expired", null, null).ValidToDate = DateTimeOffset.UtcNow;

            Assert.Equal(new[] { "Active" }, service.GetActiveOperations().Select(o => o.Name));
            // Looking up "ACTIVE" finds "Active", so the name match must ignore case. An inactive
            // name gives null rather than an exception.
            Assert.Equal("Active", service.GetActiveOperation("ACTIVE").Name);
            Assert.Null(service.GetActiveOperation("Expired"));
        }

        [Fact]
        public void IdModeResumesUntilCompleteThenStartsAtThePreviousUpperLimit()
        {
            db.Run("Source", "CREATE TABLE ById (Id INTEGER PRIMARY KEY, GroupId INTEGER, Name TEXT)");
            foreach (var id in Enumerable.Range(1, 7))
                db.Run("Source", "INSERT INTO ById (Id, GroupId, Name) VALUES (@p0, @p1, @p2)", id, id < 7 ? (id + 1) / 2 : 5, "n" + id);
            db.People("Target", "ByIdCopy");
            var operation = Operation("ById", "SELECT Id, Name FROM ById\r\nWHERE GroupId > @LowerBoundary AND GroupId <= @UpperBoundary\r\nORDER BY Id", "ByIdCopy");

            var first = Run(operation);
            // In the window (0, 4] all six rows qualify. A batch of 4 rows in sets of 2 logs
            // offsets 2 and 4 and stops there, so Completed stays null with two rows left.
            Assert.Equal(new object[] { "0", "4", 6, null }, new object[] { first.LowerLimit, first.UpperLimit, first.TotalRows, first.Completed });
            Assert.Equal(new[] { 2, 4 }, first.Logs.Select(l => l.RowOffset));

            var resumed = Run(operation);
            // The unfinished execution is resumed rather than replaced. Its last two rows bring
            // the offset to 6 and set Completed.
            Assert.Same(first, resumed);
            Assert.NotNull(resumed.Completed);
            Assert.Equal(6, resumed.Logs.Max(l => l.RowOffset));

            var next = Run(operation);
            // The next execution starts at the previous upper limit "4". Only id 7 (group 5) lies
            // in (4, 8], so TotalRows is 1, and the target ends with 6 + 1 = 7 rows.
            Assert.Equal(new object[] { "4", "8", 1 }, new object[] { next.LowerLimit, next.UpperLimit, next.TotalRows });
            Assert.Equal(7, db.Rows("Target", "SELECT Id FROM ByIdCopy").Count);
            // Every log written back to the context must have been given a positive Id.
            Assert.True(operation.Executions.SelectMany(e => e.Logs).All(l => l.Id > 0));
        }

        [Fact]
        public void FailedRunResumesAtTheStartOfTheFailedSet()
        {
            db.People("Source", "Failed", 1, 2, 3, 4);
            // The target already holds Id 2, so inserting source row 2 violates the primary key in
            // the first set.
            db.People("Target", "FailedCopy", 2);
            var operation = Operation("Failed", "SELECT Id, Name FROM Failed WHERE Id > @LowerBoundary AND Id <= @UpperBoundary ORDER BY Id", "FailedCopy");

            Assert.Throws<SqlException>(() => Run(operation));
            var log = operation.Executions.Single().Logs.Single();
            // Only one log exists, with status "Failed" and RowOffset 0: the failed set (rows 1
            // and 2) leaves the offset at its start.
            Assert.Equal(new object[] { "Failed", 0 }, new object[] { log.Status, log.RowOffset });

            // Emptying the target removes the conflict. The rerun must then load all four ids,
            // which shows it restarted at offset 0.
            db.Run("Target", "DELETE FROM FailedCopy");
            Assert.NotNull(Run(operation).Completed);
            Assert.Equal(new[] { "1", "2", "3", "4" }, db.Rows("Target", "SELECT Id FROM FailedCopy ORDER BY Id"));
        }

        [Fact]
        public void FullTableAndDateModesSetTheirLimits()
        {
            db.People("Source", "Modes", 1, 2, 3);
            db.People("Target", "ModesFull");
            db.People("Target", "ModesByDate");
            // IdLimits false and FullTable true select full-table mode. The query has no boundary
            // parameters.
            var full = Operation("Full", "SELECT Id, Name FROM Modes ORDER BY Id", "ModesFull", false, true);
            full.Config.MaxExecutionPeriod = 7;
            // With neither flag set, the operation uses date limits. The WHERE clause compares the
            // two boundaries with each other, so every row passes once lower < upper. The target
            // name carries a "dbo." prefix.
            var byDate = Operation("ByDate", "SELECT Id, Name FROM Modes WHERE @LowerBoundary < @UpperBoundary ORDER BY Id", "dbo.ModesByDate", false);
            byDate.Config.MaxExecutionPeriod = 7;

            var fullRun = Run(full);
            var dateRun = Run(byDate);

            // Full-table mode records no lower or upper limit.
            Assert.Equal(new string[] { null, null }, new[] { fullRun.LowerLimit, fullRun.UpperLimit });
            Assert.Equal(3, db.Rows("Target", "SELECT Id FROM ModesFull").Count);
            Assert.Equal("2026-01-01", dateRun.LowerLimit);
            // The upper date limit is the lower one plus MaxExecutionPeriod (7) days, formatted
            // with DateTimeOffset.ToString in the current culture.
            Assert.Equal(DateTimeOffset.Parse("2026-01-01").AddDays(7).ToString(), dateRun.UpperLimit);
        }

        [Fact]
        public void RunsOnTheStartDayUnlessTheNewestExecutionRuns()
        {
            db.People("Source", "StartDay", 1);
            db.People("Target", "StartDayFirst");
            db.People("Target", "StartDayUnlogged");
            var first = Operation("First", "SELECT Id, Name FROM StartDay WHERE Id > @LowerBoundary ORDER BY Id", "StartDayFirst");
            first.OperationStartDay = DateTimeOffset.UtcNow.DayOfWeek;
            var unlogged = Operation("Unlogged", "SELECT Id, Name FROM StartDay WHERE Id > @LowerBoundary ORDER BY Id", "StartDayUnlogged");
            unlogged.OperationStartDay = DateTimeOffset.UtcNow.DayOfWeek;
            // Executions is null, yet the operation must still load its single row.
            unlogged.Executions = null;
            // Its start day is tomorrow's weekday, and its table Nowhere does not exist, so any
            // attempt to run it would fail.
            var otherDay = Operation("OtherDay", "SELECT Id, Name FROM Nowhere", "Nowhere");
            otherDay.OperationStartDay = DateTimeOffset.UtcNow.AddDays(1).DayOfWeek;
            var running = Operation("Running", "SELECT Id, Name FROM Nowhere", "Nowhere");
            running.OperationStartDay = DateTimeOffset.UtcNow.DayOfWeek;
            // The newest execution has no Completed value, so the service must not start another
            // one for this operation.
            running.Executions.Add(new EtlOperationExecution { Started = DateTimeOffset.UtcNow.AddDays(-1), Completed = DateTimeOffset.UtcNow });
            running.Executions.Add(new EtlOperationExecution { Started = DateTimeOffset.UtcNow });

            Assert.NotNull(Run(first).Completed);
            // This is called directly rather than through Run, because Run reads
            // operation.Executions.
            service.ExecuteOperation(unlogged.ToDto(), (row, src) => RowOperation.Insert);
            Assert.Single(db.Rows("Target", "SELECT Id FROM StartDayUnlogged"));
            Assert.Null(Run(otherDay));
            Run(running);
            // The count stays at 2 and nothing throws, even though the Nowhere table is missing,
            // so no query was run.
            Assert.Equal(2, running.Executions.Count);
        }
    }
}
