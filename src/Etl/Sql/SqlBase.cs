/*
 * Holds shared state for SQL Server access: a connection object or connection string, the command
 * to select from, and batch, set, offset and update-column settings. These settings are configured
 * through chainable methods that return the same instance. BatchSets reads the batch settings back
 * and throws unless the batch divides evenly into sets. WithConnection and WithConnectionEnumerate
 * run work on ConnectionObject when it is set, or otherwise on a fresh connection from
 * ConnectionString. GetFieldNames combines them with GetSelectCommand to read column names from
 * the query's schema.
 */
namespace VallaLio.Business.Etl.Domain.Etl.Sql
{
    using VallaLio.Business.Etl.Service.Etl;
    using VallaLio.Business.Etl.Service.Utils;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;

    public abstract class SqlBase : IFieldName
    {

        #region  ---------- Public properties ----------

        /// <summary>
        /// Set by ProcessBatchSize. It is false when the set size passed there is zero, as each
        /// transaction spans one set.
        /// </summary>
        public bool doTran;
        
        public int BatchSize { get; protected set; }

        public int BatchOffset { get; protected set; }

        public int RowOffset { get; set; }

        public string[] UpdateColumns { get; set; }

        public string[] UpdateWhereColumns { get; set; }

        /// <summary>
        /// Number of sets per batch; for example, BatchSize 1000 and SetSize 250 give 4. A SetSize
        /// of 0 makes the modulus throw DivideByZeroException.
        /// </summary>
        public int BatchSets
        {
            get
            {
                if (BatchSize % SetSize != 0)
                    throw new InvalidOperationException("Batch size must be divisable by set size.");

                return BatchSize / SetSize;
            }
        }

        /// <summary>
        /// Reads EtlCommandTimeout from app settings on every access and falls back to 30 when the
        /// key is missing or not an integer.
        /// </summary>
        public int CommandTimeout
        {
            get
            {
                int timeOut;
                if (int.TryParse(ConfigurationManager.AppSettings["EtlCommandTimeout"], out timeOut))
                    return timeOut;

                return 30;
            }
        }

        public int SetOffset { get; set; }

        public int SetSize { get; protected set; }

        #endregion

        #region  ---------- Public Methods ----------

        /// <summary>
        /// A batchSize that is not a multiple of setSize throws. When only setSize is given,
        /// BatchSize keeps its previous value, and when only batchSize is given, SetSize does. For
        /// example, (1000, 250) gives BatchSize 1000 and SetSize 250.
        /// </summary>
        public SqlBase ProcessBatchSize(int batchSize = 0, int setSize = 0)
        {
            // A zero setSize skips the divisibility check, as there is nothing to divide by.
            if (setSize == 0)
            {
                doTran = false;
            }
            else
            {
                doTran = true;

                if (batchSize % setSize != 0)
                    throw new InvalidOperationException("Batch size must be divisable by set size.");                
            }

            // After the check above, batchSize is a multiple of setSize whenever both are nonzero,
            // so for positive inputs these comparisons keep both values as given.
            if (setSize != 0 && batchSize != 0)
            {
                BatchSize = (batchSize >= setSize) ? batchSize : setSize;
                SetSize = (setSize <= batchSize) ? setSize : batchSize;
            }
            else if(batchSize == 0 && setSize != 0)
            {
                SetSize = setSize;
            }
            else if (setSize == 0 && batchSize != 0)
            {
                BatchSize = batchSize;
            }

            return this;
        }

        public SqlBase SetRowOffset(int rowOffset)
        {
            RowOffset = rowOffset;
            return this;
        }

        /// <summary>
        /// Splits each comma list and trims the names, so "a, b" becomes "a" and "b". A null list
        /// leaves the matching property null, and empty entries such as in "a,,b" are kept as empty
        /// strings.
        /// </summary>
        public SqlBase SetUpdateColumns(string updateColumns, string updateWhereColumns)
        {
            UpdateWhereColumns = updateWhereColumns != null ? updateWhereColumns.Split(',').Select(c => c.Trim()).ToArray() : null;
            UpdateColumns = updateColumns != null ? updateColumns.Split(',').Select(c => c.Trim()).ToArray() : null;

            return this;
        }

        #endregion

        #region  ---------- Protected Properties ----------

        protected SqlConnection ConnectionObject { get; set; }

        protected string ConnectionString { get; set; }

        protected CommandType CommandType { get; set; }

        protected string CommandText { get; set; }

        protected string DestinationTableWithSchema { get; set; }

        protected string Schema { get; set; }

        #endregion

        #region  ---------- Public Methods ----------

        public virtual IEnumerable<string> GetFieldNames()
        {
            var fieldNames = new List<string>();
            // The list is filled inside the callback, so all names are read before the connection
            // is closed or disposed.
            WithConnection(conn =>
           {
               using var sel = GetSelectCommand(conn);
               // KeyInfo asks the provider for column and key metadata, which fills the
               // BaseColumnName values read below.
               using var rd = sel.ExecuteReader(CommandBehavior.KeyInfo);
               var schemaTable = rd.GetSchemaTable();
               // A null schema table, as for a command that returns no result set, leaves the list
               // empty.
               if (schemaTable == null) return;
               foreach (DataRow drow in schemaTable.Rows)
               {
                   // Uses the base column name from the schema table, not any alias given in the
                   // select. A column with none, such as an unnamed expression, gives its own name.
                   fieldNames.Add(drow["BaseColumnName"] as string ?? (string)drow["ColumnName"]);
               }
               
           });

            return fieldNames;
        }


        #endregion

        #region  ---------- Protected methods ----------

        /// <summary>
        /// Text and StoredProcedure both use CommandText as given. Any other CommandType treats
        /// CommandText as a table name, escaped by DbUtil, and selects all its columns.
        /// </summary>
        protected SqlCommand GetSelectCommand(SqlConnection conn)
        {
            SqlCommand cmd;
            switch(CommandType)
            {
                case CommandType.Text:
                    cmd = new SqlCommand(CommandText, conn);
                    break;

                case CommandType.StoredProcedure:
                    cmd = new SqlCommand(CommandText, conn);
                    break;

                default:
                    cmd = new SqlCommand("SELECT * FROM " + DbUtil.SqlServerEscapeTableOrColumnName(CommandText), conn);
                    break;
            }

            // This fixed timeout of 10000 seconds applies here in place of the CommandTimeout
            // property.
            cmd.CommandTimeout = 10000;

            return cmd;
        }

        protected void WithConnection(Action<SqlConnection> action)
        {
            if (ConnectionObject != null)
            {
                // Opens the shared connection only if it is closed and closes only what it opened,
                // so a connection the caller already opened stays open afterwards.
                bool doOpen = (ConnectionObject.State == ConnectionState.Closed);

                if (doOpen) ConnectionObject.Open();

                try
                {
                    action(this.ConnectionObject);
                }
                finally
                {
                    if (doOpen) ConnectionObject.Close();
                }
            }
            else if (ConnectionString != null)
            {
                // A connection built from ConnectionString lives only for this call and is
                // disposed even if the action throws.
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    action(conn);
                }
            }
            else
            {
                throw new InvalidOperationException("No connection set.");
            }
        }

        /// <summary>
        /// As an iterator, nothing here runs, not even the no-connection throw, until enumeration
        /// begins, and the connection stays open while the caller enumerates.
        /// </summary>
        protected IEnumerable<T> WithConnectionEnumerate<T>(Func<SqlConnection, IEnumerable<T>> func)
        {
            if (ConnectionObject != null)
            {
                bool doOpen = (ConnectionObject.State == ConnectionState.Closed);

                if (doOpen) ConnectionObject.Open();

                try
                {
                    foreach (T item in func(ConnectionObject))
                    {
                        yield return item;
                    }
                }
                finally
                {
                    // This finally and the using below run when enumeration ends or the enumerator
                    // is disposed early, for example by a foreach that breaks.
                    if (doOpen) ConnectionObject.Close();
                }
            }
            else if (ConnectionString != null)
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    foreach (T item in func(conn))
                    {
                        yield return item;
                    }
                }
            }
            else
            {
                throw new InvalidOperationException("No connection set.");
            }
        }

        #endregion
    }
}
