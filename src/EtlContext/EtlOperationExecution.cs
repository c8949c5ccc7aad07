/*
 * Records one ETL operation run over a lower-to-upper limit range, with its logs. A null Completed
 * marks the run as unfinished, and the newest log's RowOffset is where the next call resumes.
 */
using System;
using System.Collections.Generic;
using VallaLio.Seed.NLayer.Domain;

namespace VallaLio.Business.Etl.Domain.EtlContext
{
    public class EtlOperationExecution : EntityAutoInc
    {

        public int? TotalRows { get; set; }

        public DateTimeOffset Started { get; set; }

        /// <summary>
        /// Limits are stored as text: an integer id, a date string, or null in full-table mode.
        /// </summary>
        public string LowerLimit { get; set; }

        public string UpperLimit { get; set; }

        public DateTimeOffset? Completed { get; set; }

        public virtual List<EtlOperationExecutionLog> Logs { get; set; }
    }

    public class EtlOperationExecutionLog : EntityAutoInc
    {

        public string Status { get; set; }

        public string StatusMessage { get; set; }

        public DateTimeOffset LastRun { get; set; }

        public int? SetOffset { get; set; }

        public int? BatchOffset { get; set; }
        public int RowOffset { get; set; }

    }

}
