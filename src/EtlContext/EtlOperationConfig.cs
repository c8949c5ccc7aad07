/*
 * Holds one ETL operation's settings: source query and connection, target table and connection,
 * column mappings, paging sizes and update column overrides.
 */
using VallaLio.Seed.NLayer.Domain;

namespace VallaLio.Business.Etl.Domain.EtlContext
{
    public class EtlOperationConfig : EntityAutoInc
    {
        string fromQuery;
        public bool IdLimits { get; set; }

        public bool FullTable { get; set; }

        public string ToTable { get; set; }

        public string FromQuery {
            get => fromQuery;
            // CR, LF and tab become spaces, so a multi-line query is stored as one line; SELECT
            // *\r\nFROM T becomes SELECT * followed by two spaces and FROM T. Null stays null.
            set => fromQuery = value?.Replace("\r"," ").Replace("\n"," ").Replace("\t"," ");
        }

        public bool DeleteFirst { get; set; }

        public string Mappings { get; set; }

        /// <summary>
        /// Splits on commas without trimming, so "Id, Name" gives "Id" and " Name"; a null Mappings
        /// gives null.
        /// </summary>
        public string[] MappingsArray => Mappings?.Split(',');

        public int? BatchSize { get; set; }

        public int? MaxExecutionPeriod { get; set; }

        public int? SetSize { get; set; }

        public string InputConnStr { get; set; }

        public string OutputConnStr { get; set; }

        public string UpdateColumns { get; set; }

        public string UpdateWhereColumns { get; set; }
    }
}
