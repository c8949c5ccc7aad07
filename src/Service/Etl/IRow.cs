namespace VallaLio.Business.Etl.Service.Etl
{
    using System.Collections.Generic;

    /// <summary>
    /// One row of fields read from a source or sent to a destination.
    /// </summary>
    public interface IRow
    {
        IEnumerable<string> Fields { get; }

        /// <summary>
        /// 1-based position of the row within its set.
        /// </summary>
        int Position { get; set; }

        bool IsLastRow { get; set; }

        object this[string field] { get; }

        bool ContainsField(string field);
    }
}
