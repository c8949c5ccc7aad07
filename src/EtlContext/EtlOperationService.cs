using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using VallaLio.Business.Etl.Domain.Etl;
using VallaLio.Business.Etl.Domain.Etl.Sql;
using VallaLio.Business.Etl.Service.EtlContext;
using VallaLio.Business.Etl.Service.Etl;
using VallaLio.Business.Etl.Service.Utils;
using VallaLio.Seed.NLayer.Data;



namespace VallaLio.Business.Etl.Domain.EtlContext
{

    public class EtlOperationService
    {
        private readonly IDataContext context;

        public EtlOperationService(IDataContext context)
        {
            this.context = context;
        }

        private IDataView<EtlOperation, int> EtlOperationView => context.GetView<EtlOperation, int>();
        private IDataView<EtlOperationExecution, int> EtlOperationExecutionView => context.GetView<EtlOperationExecution, int>();

        public ICollection<EtlOperation> GetActiveOperations()
        {
            // Active means activated, not deactivated, and now within ValidSinceDate (inclusive)
            // to ValidToDate (exclusive).
            var activeOperations = EtlOperationView.Query(o =>
                    o.DeactivatedDate == null
                    && o.ActivatedDate != null
                    && o.ValidSinceDate <= DateTimeOffset.UtcNow
                    && o.ValidToDate > DateTimeOffset.UtcNow);

            return activeOperations?.ToList();

        }

        public EtlOperation GetActiveOperation(string uniqueCode)
        {
            // Name match ignores case. Returns the first match only.
            var activeOperation = EtlOperationView.GetFirst(o =>
                    o.DeactivatedDate == null
                    && o.ActivatedDate != null
                    && o.ValidSinceDate <= DateTimeOffset.UtcNow
                    && o.ValidToDate > DateTimeOffset.UtcNow
                    && o.Name.Equals(uniqueCode, StringComparison.InvariantCultureIgnoreCase));

            return activeOperation;
        }

        public void ExecuteOperation(EtlOperationDto operationDto, Func<IRow, object, RowOperation> rowOpFunc)
        {
            // Returns with no work when a start day is set and either today (UTC) is another
            // weekday or the newest execution has no Completed time. With no execution yet, it runs.
            if (operationDto.OperationStartDay != null
                && (operationDto.OperationStartDay != DateTimeOffset.UtcNow.DayOfWeek
                    || operationDto.Executions?.OrderByDescending(e => e.Started).FirstOrDefault() is { Completed: null }))
            {
                return; // no es el día de inicio o ya se está ejecutando en este momento
            }

            var failed = false;
            Exception exceptionOrigin = null;

            // Config and executions come from the reloaded entity. The DTO is used only for the
            // start-day check.
            var operation = EtlOperationView.Get(operationDto.Id);

            var inputConnectionString = ConfigurationManager.AppSettings.Get(operation.Config.InputConnStr);
            var outputConnectionString = ConfigurationManager.AppSettings.Get(operation.Config.OutputConnStr);

            var execution = operation.Executions?.Count > 0
                                ? operation.Executions.OrderByDescending(e => e.Started).First()
                                : null;

            string lowerLimit;
            string upperLimit;
            int? rowOffset = null;

            /**
             * Establecimiento de los límites inferior y superior de la operación.
             *
             * El límite inferior se establecerá en el valor del límite superior de la última ejecución.
             *
             * Cuando la ejecución no esté completa, el límite superior se establecerá en el mismo valor que la última vez.
             * De lo contrario, se establecerá un nuevo valor, en función de los siguientes criterios:
             *
             * Si la operación se ejecuta en "modo FullTable" el límite superior se establecerá en NULO.
             * Si la operación está en "modo Id" (idLimits) el límite superior será el valor del límite inferior más el tamaño de lote (batch size) de la operación.
             * Si la operación está en "modo timestamp", el límite superior será el valor de la fecha actual menos un día (ayer, con la misma hora).
             */

            var today = DateTimeOffset.UtcNow;

            if (execution != null)
            {
                if (execution.Completed == null)
                {
                    // Resumes from the RowOffset of the log with the latest LastRun. A null offset
                    // becomes 0 in source and destination.
                    rowOffset = execution.Logs?.OrderByDescending((l) => l.LastRun).First()?.RowOffset;
                    lowerLimit = execution.LowerLimit;
                    upperLimit = execution.UpperLimit;
                }
                else
                {
                    // In id mode, a previous upper of "500" and a BatchSize of 100 give a lower of
                    // "500" and an upper of "600". The previous upper must parse as an int.
                    lowerLimit = execution.UpperLimit;
                    upperLimit = operation.Config.FullTable
                                    ? null
                                    : (!operation.Config.IdLimits
                                        ? (today.AddDays(-1)).ToString()
                                        : (int.Parse(execution.UpperLimit) + operation.Config.BatchSize).ToString());
                }
            }
            else
            {
                // First run: dates start at the InitialDate app setting, and ids run from 0 to
                // BatchSize.
                lowerLimit = operation.Config.FullTable
                                ? null
                                : (!operation.Config.IdLimits
                                    ? ConfigurationManager.AppSettings["InitialDate"].ToString()
                                    : "0");

                upperLimit = operation.Config.FullTable
                                ? null
                                : (!operation.Config.IdLimits
                                    ? (today.AddDays(-1)).ToString()
                                    : operation.Config.BatchSize.ToString());
            }
            // Caps a date window at MaxExecutionPeriod days, cut to whole days. For example, a
            // 30-day window with a limit of 7 becomes lower plus 7 days. Id and full-table limits
            // are left alone.
            if (operation.Config.MaxExecutionPeriod != null)
            {
                StringConverter.Default.TryConvert(lowerLimit, out var lowerboundary);
                StringConverter.Default.TryConvert(upperLimit, out var upperboundary);
                if (lowerboundary?.GetType() == typeof(DateTimeOffset) && upperboundary?.GetType() == typeof(DateTimeOffset))
                {
                    DateTimeOffset lowerDateTimeOffset = (DateTimeOffset)lowerboundary;
                    DateTimeOffset upperDateTimeOffset = (DateTimeOffset)upperboundary;
                    TimeSpan difference = upperDateTimeOffset.Subtract(lowerDateTimeOffset);
                    double totalDaysDifference = difference.TotalDays;

                    if (operation.Config.MaxExecutionPeriod < totalDaysDifference)
                    {
                        upperDateTimeOffset = lowerDateTimeOffset.AddDays(operation.Config.MaxExecutionPeriod.Value);
                        upperLimit = upperDateTimeOffset.ToString();
                    }
                }
            }

            Console.WriteLine("Limite inferior: " + lowerLimit);
            Console.WriteLine("Limite superior: " + upperLimit);
            Console.WriteLine("Batch size: " + operation.Config.BatchSize);
            Console.WriteLine("Set size: " + operation.Config.SetSize);
            Console.WriteLine("Ejecuciones totales: " + operation.Executions?.Count);
            Console.WriteLine("Row offset: " + rowOffset);
            Console.Write("---------------------------------------------------------- \n");
            // Source and destination get the same sizes and offset so they stay on the same rows.
            // Null sizes become 0.
            var src
                = new SqlSource()
                       .SetBoundaries(lowerLimit, upperLimit)
                       .Connection(inputConnectionString)
                       .FromQuery(operation.Config.FromQuery)
                       .ProcessBatchSize(operation.Config.BatchSize.GetValueOrDefault(), operation.Config.SetSize.GetValueOrDefault())
                       .SetRowOffset(rowOffset.GetValueOrDefault())
                   as ISource;

            // For "x.y", table gets "y" and schema gets "x". Without a dot, table gets the whole
            // name and schema is null.
            var table = operation.Config.ToTable.Split('.').Count() > 1 ? operation.Config.ToTable.Split('.')[1] : operation.Config.ToTable;
            var schema = operation.Config.ToTable.Split('.').Count() > 1 ? operation.Config.ToTable.Split('.')[0] : null;

            var dst
                = new SqlDestination()
                        .Connection(outputConnectionString)
                        .ToTable(table, schema)
                        .DeleteFirst(operation.Config.DeleteFirst)
                        .ProcessBatchSize(operation.Config.BatchSize.GetValueOrDefault(), operation.Config.SetSize.GetValueOrDefault())
                        .SetRowOffset(rowOffset.GetValueOrDefault())
                        .SetUpdateColumns(operation.Config.UpdateColumns, operation.Config.UpdateWhereColumns)
                    as IDestination;

            var t
                    = new Transform(src, dst)
                        .DetermineOperation(rowOpFunc);

            foreach (var mapping in operation.Config.MappingsArray)
            {
                t.Map(mapping);
            }

            // The exception is held back so that the offsets and logs are saved before it is
            // thrown again.
            try
            {
                t.Execute();
            }
            catch (Exception e)
            {
                failed = true;

                exceptionOrigin = e;
            }

            if (execution != null && execution.Completed == null)
            {
                // A resumed run stays open only while TotalRows is known and exceeds the source
                // RowOffset. Otherwise it is stamped complete now.
                execution.Completed = ((SqlSource)t.Src).TotalRows > ((SqlSource)t.Src).RowOffset && ((SqlSource)t.Src).TotalRows != null
                                        ? null
                                        : (DateTimeOffset?)DateTimeOffset.UtcNow;

                execution.Logs.AddRange(t.Logs);

                if (failed)
                    execution.Logs.Add(NewExecutionLog(rowOffset.GetValueOrDefault(), t, today, failed, exceptionOrigin));

                EtlOperationExecutionView.Modify(execution);

            }
            else
            {
                var execLogs = t.Logs;
                if (failed)
                    execLogs.Add(NewExecutionLog(rowOffset.GetValueOrDefault(), t, today, failed, exceptionOrigin));

                // A new run stays open when TotalRows exceeds RowOffset or is unknown.
                operation.Executions?.Add(new EtlOperationExecution
                                          {
                                              LowerLimit = lowerLimit,
                                              UpperLimit = upperLimit,
                                              Started = today,
                                              TotalRows = ((SqlSource)t.Src).TotalRows,
                                              Completed = ((SqlSource)t.Src).TotalRows > ((SqlSource)t.Src).RowOffset || ((SqlSource)t.Src).TotalRows == null
                                                            ? null
                                                            : (DateTimeOffset?)DateTimeOffset.UtcNow,
                                              Logs = execLogs
                                          }
                                );

                EtlOperationView.Modify(operation);
            }

            // Saves in both paths before any rethrow, so a failed run can resume.
            context.ApplyChanges(false);
            if (failed)
                throw exceptionOrigin;

        }

        /// <summary>
        /// On failure, RowOffset goes back to the start of the current set, counted from the run's
        /// first offset. For example, a start of 200, a source offset of 1250 and a SetSize of 500
        /// give 1249 - (1049 % 500) = 1200. A SetSize of 0 skips the modulo. Returns null when the
        /// source is not a SqlSource.
        /// </summary>
        private static EtlOperationExecutionLog NewExecutionLog(int initialRowOffset, Transform t, DateTimeOffset execTime, bool failed, Exception exceptionOrigin)
        {

            if (t.Src is SqlSource src)
                return new EtlOperationExecutionLog
                       {
                           RowOffset = (!failed || src.SetSize == 0)
                                            ? src.RowOffset
                                            : (src.RowOffset - 1 - ((src.RowOffset - 1 - initialRowOffset) % src.SetSize)),
                           LastRun = execTime,
                           BatchOffset = src.BatchOffset,
                           SetOffset = src.SetOffset,
                           Status = failed ? "Failed" : "OK",

                           StatusMessage = failed ? "Error: " + exceptionOrigin?.Message + " | " + exceptionOrigin?.StackTrace : "Completed"
                       };


            return null;
        }
    }

}
