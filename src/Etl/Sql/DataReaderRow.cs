/*
 * Exposes one DataRow through IRow: field names come from its table's columns, values are read by
 * column name, and Position is fixed at construction.
 */
namespace VallaLio.Business.Etl.Domain.Etl.Sql
{
    using VallaLio.Business.Etl.Service.Etl;
    using System;
    using System.Collections.Generic;
    using System.Data;

    public class DataReaderRow : IRow
    {
        public DataReaderRow(DataRow dr, int position)
        {
            Position = position;
            Data = dr;
        }

        #region  ---------- Public properties ----------

        public IEnumerable<string> Fields
        {
            get
            {
                // Yields the column names lazily in column order, so each enumeration reads the
                // table's columns as they are at that moment.
                for (int i = 0; i < Data.Table.Columns.Count; i++)
                    yield return Data.Table.Columns[i].ColumnName;
            }
        }

        private DataRow Data { get; set; }

        public int Position { get; set; }

        public bool IsLastRow { get; set; }

        #endregion

        #region  ---------- Indexer ----------

        public object this[string key]
        {
            get
            {
                // Any failure reading the column, such as an unknown name, is replaced by a plain
                // Exception whose message names only the row position, and the original exception
                // is not attached.
                try
                {
                    return Data[key];
                }
                catch (Exception)
                {
                    throw new Exception("Error en fila " + Position);
                }
            }
        }


        #endregion

        #region  ---------- Methods ----------

        public bool ContainsField(string field)
        {
            for (int i = 0; i < Data.Table.Columns.Count; i++)
            {
                // Matches with ==, an exact, case-sensitive comparison.
                if (Data.Table.Columns[i].ColumnName == field)
                    return true;
            }

            return false;
        }

        #endregion
    }
}
