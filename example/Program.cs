using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using VallaLio.Business.Etl.Domain.EtlContext;
using VallaLio.Business.Etl.Service.Etl;
using VallaLio.Seed.NLayer.Data;

namespace VallaLio.Business.Etl.Example
{
    /// <summary>
    /// Copies a table with a stored ETL operation in id mode, one run after another, until a run finds no more rows.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Run("Source", "DROP TABLE IF EXISTS People; CREATE TABLE People (Id INT PRIMARY KEY, Name NVARCHAR(50))");
            foreach (var id in Enumerable.Range(1, 10))
                Run("Source", "INSERT INTO People (Id, Name) VALUES (@Id, @Name)", new SqlParameter("@Id", id), new SqlParameter("@Name", "Person " + id));
            Run("Target", "DROP TABLE IF EXISTS PeopleCopy; CREATE TABLE PeopleCopy (Id INT PRIMARY KEY, Name NVARCHAR(50))");

            var now = DateTimeOffset.UtcNow;
            var operation = new EtlOperation
            {
                Name = "CopyPeople",
                CreatedDate = now,
                ActivatedDate = now,
                ValidSinceDate = now,
                ValidToDate = now.AddYears(1),
                Executions = new List<EtlOperationExecution>(),
                Config = new EtlOperationConfig
                {
                    IdLimits = true,
                    FromQuery = "SELECT Id, Name FROM People WHERE Id > @LowerBoundary AND Id <= @UpperBoundary ORDER BY Id",
                    ToTable = "dbo.PeopleCopy",
                    Mappings = "Id,Name",
                    BatchSize = 4,
                    SetSize = 2,
                    InputConnStr = "Source",
                    OutputConnStr = "Target"
                }
            };
            var context = new DataContext().Add(operation);
            var service = new EtlOperationService(context);

            EtlOperationExecution execution;
            do
            {
                service.ExecuteOperation(service.GetActiveOperation("CopyPeople").ToDto(), (row, src) => RowOperation.Insert);
                execution = operation.Executions.OrderByDescending(e => e.Started).First();
            }
            while (execution.Completed == null || execution.TotalRows > 0);

            Console.WriteLine("PeopleCopy:");
            using (var conn = new SqlConnection(ConfigurationManager.AppSettings["Target"]))
            {
                conn.Open();
                var reader = new SqlCommand("SELECT Id, Name FROM PeopleCopy ORDER BY Id", conn).ExecuteReader();
                while (reader.Read())
                    Console.WriteLine("  " + reader["Id"] + " " + reader["Name"]);
            }
            foreach (var e in operation.Executions)
            {
                Console.WriteLine("Execution " + e.Id + ": ids (" + e.LowerLimit + ", " + e.UpperLimit + "], " + e.TotalRows + " rows, completed " + e.Completed);
                foreach (var log in e.Logs)
                    Console.WriteLine("  " + log.Status + " at row " + log.RowOffset + ", set " + log.SetOffset + ", batch " + log.BatchOffset);
            }
        }

        private static void Run(string database, string sql, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(ConfigurationManager.AppSettings[database]))
            {
                conn.Open();
                var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
