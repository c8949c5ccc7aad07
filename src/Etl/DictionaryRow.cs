/*
 * Holds one row as a name-to-value dictionary behind the IRow members. The indexer reads and
 * writes fields, and Position and IsLastRow are plain flags set by whoever walks the rows.
 */
namespace VallaLio.Business.Etl.Domain.Etl
{
    using VallaLio.Business.Etl.Service.Etl;
    using System.Collections.Generic;

    public class DictionaryRow : IRow
    {
        #region  ---------- Constructor ----------

        public DictionaryRow()
        {
            Values = new Dictionary<string, object>();
        }

        public DictionaryRow(IDictionary<string, object> values)
        {
            // The given dictionary itself becomes the store, so writes through the indexer change
            // the caller's dictionary. A null argument makes later member calls throw.
            Values = values;
        }

        #endregion

        #region  ---------- Public properties ----------

        public IEnumerable<string> Fields
        {
            get { return Values.Keys; }
        }

        public int Position { get; set; }

        public bool IsLastRow { get; set; }

        #endregion

        #region  ---------- Protected properties ----------

        protected IDictionary<string, object> Values { get; set; }

        #endregion

        #region  ---------- Indexer ----------

        public object this[string field]
        {
            get
            {
                object val;
                // A missing field yields null rather than throwing, since TryGetValue leaves val
                // at its default.
                Values.TryGetValue(field, out val);
                return val;
            }

            set { Values[field] = value; }
        }

        #endregion

        #region  ---------- Methods ----------

        public bool ContainsField(string field)
        {
            return Values.ContainsKey(field);
        }

        #endregion
    }
}
