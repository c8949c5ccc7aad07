using System;
using System.Collections.Generic;

namespace VallaLio.Business.Etl.Service.EtlContext
{
    public class EtlOperationDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public DayOfWeek? OperationStartDay { get; set; }

        public DateTimeOffset? FirstRun { get; set; }

        public DateTimeOffset CreatedDate { get; set; }

        public DateTimeOffset? ActivatedDate { get; set; }

        public DateTimeOffset ValidSinceDate { get; set; }

        public DateTimeOffset ValidToDate { get; set; }

        public DateTimeOffset? DeactivatedDate { get; set; }

        public string DeactivatedNote { get; set; }

        public EtlOperationConfigDto Config { get; set; }

        public List<EtlOperationExecutionDto> Executions { get; set; }
    }
}
