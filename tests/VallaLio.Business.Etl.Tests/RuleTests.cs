/*
 * Checks rules that need no database: how EtlOperation maps to its DTO, SqlSource's batch, set and
 * offset arithmetic, and how DictionaryRow reports fields.
 */
using System;
using System.Collections.Generic;
using VallaLio.Business.Etl.Domain.Etl;
using VallaLio.Business.Etl.Domain.Etl.Sql;
using VallaLio.Business.Etl.Domain.EtlContext;
using Xunit;

namespace VallaLio.Business.Etl.Tests
{
    /// <summary>
    /// The rules that need no database.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ToDtoCopiesConfigAndExecutionsAndKeepsNulls()
        {
            var started = DateTimeOffset.UtcNow;
            var operation = new EtlOperation
            {
                Id = 3,
                Name = "Op",
                Config = new EtlOperationConfig { FromQuery = "SELECT 1\r\nFROM\tT", BatchSize = 10, IdLimits = true },
                Executions = new List<EtlOperationExecution>
                {
                    new EtlOperationExecution { Started = started, Logs = new List<EtlOperationExecutionLog> { new EtlOperationExecutionLog { RowOffset = 5, Status = "OK" } } },
                    new EtlOperationExecution()
                }
            };

            var dto = operation.ToDto();

            // In FromQuery, CR and LF each become a space and the tab becomes one space. So
            // "SELECT 1\r\nFROM\tT" turns into "SELECT 1  FROM T", with two spaces.
            Assert.Equal(new object[] { 3, "Op", "SELECT 1  FROM T", 10, true }, new object[] { dto.Id, dto.Name, dto.Config.FromQuery, dto.Config.BatchSize, dto.Config.IdLimits });
            Assert.Equal(new object[] { started, 5, "OK" }, new object[] { dto.Executions[0].Started, dto.Executions[0].Logs[0].RowOffset, dto.Executions[0].Logs[0].Status });
            // An execution without logs keeps Logs as null rather than an empty list.
            Assert.Null(dto.Executions[1].Logs);
            Assert.Null(new EtlOperation().ToDto().Config);
            // ToDto on a null entity returns null instead of throwing, which is only possible if
            // ToDto is an extension method.
            Assert.Null(((EtlOperation)null).ToDto());
        }

        [Fact]
        public void BatchAndSetSizes()
        {
            // A batch of 1000 in sets of 250 gives 1000 / 250 = 4 sets and turns on transactions.
            // The update columns "A, B" are split at the comma and trimmed.
            var sizes = new SqlSource().ProcessBatchSize(1000, 250).SetUpdateColumns("A, B", null);
            Assert.Equal(new object[] { true, 1000, 250, 4 }, new object[] { sizes.doTran, sizes.BatchSize, sizes.SetSize, sizes.BatchSets });
            Assert.Equal(new[] { "A", "B" }, sizes.UpdateColumns);
            Assert.Null(sizes.UpdateWhereColumns);

            // A batch size of 0 keeps the earlier 1000 while the set size changes to 50.
            sizes.ProcessBatchSize(0, 50);
            Assert.Equal(new object[] { true, 1000, 50 }, new object[] { sizes.doTran, sizes.BatchSize, sizes.SetSize });
            Assert.False(new SqlSource().ProcessBatchSize().doTran);
            // Without a set size, SetSize is 0 and no transaction is used.
            var batchOnly = new SqlSource().ProcessBatchSize(1000);
            Assert.Equal(new object[] { false, 1000, 0 }, new object[] { batchOnly.doTran, batchOnly.BatchSize, batchOnly.SetSize });
            // The call fails because 1000 is not a whole multiple of 300.
            Assert.Throws<InvalidOperationException>(() => new SqlSource().ProcessBatchSize(1000, 300));
        }

        [Fact]
        public void ProcessNextSetCountsSetsAndBatches()
        {
            // A batch of 500 in sets of 100 gives five sets per batch. An offset of 100 is exactly
            // the end of the first set.
            var src = (SqlSource)new SqlSource().ProcessBatchSize(500, 100).SetRowOffset(100);
            Assert.True(src.ProcessNextSet());
            Assert.Equal(new[] { 1, 0 }, new[] { src.SetOffset, src.BatchOffset });

            src.SetRowOffset(150);
            // Offset 150 lies in the middle of a set, so no set is counted and SetOffset stays at
            // 1.
            Assert.False(src.ProcessNextSet());
            Assert.Equal(1, src.SetOffset);

            src.SetOffset = 4;
            src.SetRowOffset(500);
            Assert.False(src.ProcessNextSet());
            // Finishing the fifth set at offset 500 closes the batch: SetOffset becomes 5,
            // BatchOffset becomes 1, and the call returns false.
            Assert.Equal(new[] { 5, 1 }, new[] { src.SetOffset, src.BatchOffset });
        }

        [Fact]
        public void DictionaryRowTellsAMissingFieldFromAStoredNull()
        {
            var row = new DictionaryRow(new Dictionary<string, object> { { "Stored", null } });

            // The indexer gives null both for a missing field and for a stored null. Only
            // ContainsField tells the two apart.
            Assert.Null(row["Missing"]);
            Assert.False(row.ContainsField("Missing"));
            Assert.True(row.ContainsField("Stored"));
        }
    }
}
