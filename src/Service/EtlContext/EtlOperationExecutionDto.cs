using System;
using System.Collections.Generic;

namespace VallaLio.Business.Etl.Service.EtlContext
{
    public class EtlOperationExecutionDto
    {
        public DateTimeOffset Started { get; set; }

        public DateTimeOffset? Completed { get; set; }

        public List<EtlOperationExecutionLogDto> Logs { get; set; }
    }

    public class EtlOperationExecutionLogDto
    {
        public int Id { get; set; }

        public string Status { get; set; }

        public string StatusMessage { get; set; }

        public DateTimeOffset LastRun { get; set; }

        public int? SetOffset { get; set; }

        public int? BatchOffset { get; set; }

        public int RowOffset { get; set; }
    }
}
