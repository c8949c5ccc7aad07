/*
 * Defines a stored ETL operation with its validity and activation dates, its config and its
 * executions, plus an extension method that turns it into DTOs. ToDto copies the operation, part
 * of its config, and each execution with its logs. A null operation gives null, and a null Config,
 * Executions or Logs gives null in the matching DTO member.
 */
using VallaLio.Business.Etl.Service.EtlContext;
using VallaLio.Seed.NLayer.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VallaLio.Business.Etl.Domain.EtlContext
{
    public class EtlOperation : EntityAutoInc
    {
        public string Name { get; set; }

        public DayOfWeek? OperationStartDay { get; set; }

        public DateTimeOffset? FirstRun { get; set; }

        public DateTimeOffset CreatedDate { get; set; }

        public DateTimeOffset? ActivatedDate { get; set; }

        public DateTimeOffset ValidSinceDate { get; set; }

        public DateTimeOffset ValidToDate { get; set; }

        public DateTimeOffset? DeactivatedDate { get; set; }

        public string DeactivatedNote { get; set; }

        /// <summary>
        /// Foreign key behind Config; ToDto does not copy it.
        /// </summary>
        public int ConfigId { get; set; }
        public virtual EtlOperationConfig Config { get; set; }

        public virtual ICollection<EtlOperationExecution> Executions { get; set; }
    }


    public static class EtlOperationAdapter
    {
        /// <summary>
        /// The config copy leaves out the config's Id, MaxExecutionPeriod, UpdateColumns and
        /// UpdateWhereColumns. Each execution DTO has no Id and carries only Started, Completed and
        /// the logs.
        /// </summary>
        public static EtlOperationDto ToDto(this EtlOperation etlOperation)
        {
            if (etlOperation == null) return null;

            return new EtlOperationDto()
            {
                Id = etlOperation.Id,
                ActivatedDate = etlOperation.ActivatedDate,
                Config = etlOperation.Config != null ? new EtlOperationConfigDto()
                {
                    FullTable = etlOperation.Config.FullTable,
                    BatchSize = etlOperation.Config.BatchSize,
                    SetSize = etlOperation.Config.SetSize,
                    FromQuery = etlOperation.Config.FromQuery,
                    InputConnStr = etlOperation.Config.InputConnStr,
                    Mappings = etlOperation.Config.Mappings,
                    OutputConnStr = etlOperation.Config.OutputConnStr,
                    ToTable = etlOperation.Config.ToTable,
                    DeleteFirst = etlOperation.Config.DeleteFirst,
                    IdLimits = etlOperation.Config.IdLimits

                } : null,
                CreatedDate = etlOperation.CreatedDate,
                DeactivatedDate = etlOperation.DeactivatedDate,
                DeactivatedNote = etlOperation.DeactivatedNote,
                FirstRun = etlOperation.FirstRun,
                Name = etlOperation.Name,
                OperationStartDay = etlOperation.OperationStartDay,
                ValidSinceDate = etlOperation.ValidSinceDate,
                ValidToDate = etlOperation.ValidToDate,
                Executions = etlOperation.Executions?.Select(e => new EtlOperationExecutionDto {
                    Started = e.Started,
                    Completed = e.Completed,
                    Logs = e.Logs?.Select((l) => new EtlOperationExecutionLogDto() {
                        Id = l.Id,
                        Status = l.Status,
                        StatusMessage = l.StatusMessage,
                        BatchOffset = l.BatchOffset,
                        RowOffset = l.RowOffset,
                        LastRun = l.LastRun,
                        SetOffset = l.SetOffset
                    }).ToList()
                }).ToList()
            };
        }
    }
}
