namespace VallaLio.Business.Etl.Service.EtlContext
{
    public class EtlOperationConfigDto
    {
        public bool IdLimits { get; set; }

        public bool FullTable { get; set; }

        public string ToTable { get; set; }

        public string FromQuery { get; set; }

        public bool DeleteFirst { get; set; }

        public string Mappings { get; set; }

        public int? BatchSize { get; set; }

        public int? SetSize { get; set; }

        public string InputConnStr { get; set; }

        public string OutputConnStr { get; set; }
    }
}
