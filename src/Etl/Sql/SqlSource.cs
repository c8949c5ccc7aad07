/*
 * Reads rows from SQL Server for the ETL pipeline, optionally in pages of SetSize rows. A source
 * is set up as a table, a text query or a stored procedure. Only text queries get boundary
 * parameters, a one-time total row count and OFFSET/FETCH paging built from the running RowOffset.
 * Each enumeration of Rows reads one page and advances RowOffset; ProcessNextSet then compares
 * that offset with SetSize and BatchSize to decide whether the caller should enumerate again.
 */
using VallaLio.Business.Etl.Service.Etl;
using VallaLio.Business.Etl.Service.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace VallaLio.Business.Etl.Domain.Etl.Sql
{
    /// <summary>
    /// Obtencion de datos SQL Server
    /// </summary>
    public class SqlSource : SqlBase, ISource
    {
        #region Implementation of ISource
        public string LowerBoundary { get; set; }
        public string UpperBoundary { get; set; }
        /// <summary>
        /// Cached after the first count query so later pages skip the count; if it is null, it is
        /// computed on the first text-query read, and set to 0 when the count returns no row.
        /// </summary>
        public int? TotalRows { get; set; }

        public SqlSource FromTable(string tableName)
        {
            CommandText = tableName;
            CommandType = CommandType.TableDirect;
            return this;
        }
        public SqlSource SetBoundaries(string lower, string upper)
        {
            LowerBoundary = lower;
            UpperBoundary = upper;
            return this;
        }
        public SqlSource FromQuery(string query)
        {
            CommandText = query;
            CommandType = CommandType.Text;
            return this;
        }
        public SqlSource FromStoredProcedure(string storedProc)
        {
            CommandText = storedProc;
            CommandType = CommandType.StoredProcedure;
            return this;
        }

        public SqlSource Connection(string connString)
        {
            ConnectionString = connString;
            return this;
        }
        public SqlSource Connection(SqlConnection conn)
        {
            ConnectionObject = conn;
            return this;
        }

        /// <summary>
        /// Because the getter uses yield, no connection is opened and no query runs until the
        /// caller starts iterating.
        /// </summary>
        IEnumerable<IRow> ISource.Rows
        {
            get
            {
                IEnumerable<IRow> rows = WithConnectionEnumerate(conn => GetRows(conn));
                foreach (var item in rows)
                    yield return item;
            }
        }
        /// <summary>
        /// Fija un nuevo conjunto de datos para procesarse
        /// </summary>
        /// <returns></returns>
        public bool ProcessNextSet()
        {
            /*Se identifica si es el momento de procesar el siguiente set*/
            if (SetSize != 0 && RowOffset > 0 && RowOffset % SetSize == 0)
            {
                // Reached only when RowOffset is a positive multiple of SetSize, that is, when the
                // last page came back full.
                Console.WriteLine("Row Offset: " + RowOffset);
                Console.WriteLine("Set offset: " + ++SetOffset);
                // SetOffset counts completed sets, and reaching BatchSize rows closes the batch.
                // Example with SetSize 100 and BatchSize 300: after 100 and 200 rows this returns
                // true; after 300 rows SetOffset is 3, BatchOffset goes up and it returns false. A
                // short page, such as RowOffset 250, returns false at once, and BatchSize 0 also
                // gives false.
                if (SetOffset * SetSize == BatchSize)
                    ++BatchOffset;
                Console.WriteLine("Batch offset: " + BatchOffset);
                /*Se identifica si todavía quedan datos por procesar*/
                if (BatchSize != 0 && SetOffset * SetSize < BatchSize)
                {
                    Console.WriteLine("--------------------------------------- \n");
                    return true;
                }
                else
                {
                    Console.WriteLine("--------------------------------------- \n");
                    return false;
                }
            }
            else
            {
                Console.Write("---------------------------------------------------------- \n");
                return false;
            }

        }

        #region Implementation ITransform
        /// <summary>
        /// A source needs no setup of its own, so it only runs the transform.
        /// </summary>
        void ISource.InTransformContext(ITransform t, Action action)
        {
            action();
        }
        #endregion

        /// <summary>
        /// Reads one page. For text queries it binds the boundaries, counts the total rows once and
        /// rewrites the text for paging before running it. Rows are read one ahead so that the
        /// final row can be marked IsLastRow, which the destination uses to commit its last set.
        /// </summary>
        private IEnumerable<IRow> GetRows(SqlConnection conn)
        {

            var cmd = GetSelectCommand(conn);
            if (CommandType == CommandType.Text)
            {                
                AddBoundaryVariables(cmd);
                if (!TotalRows.HasValue)
                {
                    // The count runs before the paging rewrite, so it counts the whole query and
                    // not one page.
                    TotalRows = GetTotalRows(cmd);
                    if (!TotalRows.HasValue)
                        TotalRows = 0;
                }

                cmd.CommandText = ProcessBatchCommand(cmd); //This creates paginations for sql server.
            }
            using var reader = cmd.ExecuteReader();
            var rowCount = 0;
            
            var table = new DataTable();
            //if is there any row
            if (reader.Read())
            {
                var hasNextValue = true;
                while (hasNextValue)
                {
                    if (rowCount == 0)
                    {
                        // Column types come from the first row: a column that is NULL there is
                        // typed object, and the others take that value's runtime type.
                        SetDataTableColumnTypesFromReader(reader, table);
                    }
                    // RowOffset keeps growing across pages and feeds the next OFFSET; rowCount
                    // restarts at 1 on every call and is passed to DataReaderRow.
                    RowOffset++;
                    rowCount++;
                    var row = table.NewRow();
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    row.ItemArray = values;
                    var newRow = new DataReaderRow(row, rowCount);
                    // Reading ahead shows whether this row is the last one before it is yielded.
                    hasNextValue = reader.Read();
                    if (!hasNextValue)
                        newRow.IsLastRow = true;
                    yield return newRow;
                }
            }
            
            reader.Close();
        }

        private void SetDataTableColumnTypesFromReader(IDataReader reader, DataTable table)
        {
            for (var i = 0; i < reader.FieldCount; i++)
                if (reader.IsDBNull(i))
                    table.Columns.Add(reader.GetName(i), typeof(object));
                else
                    table.Columns.Add(reader.GetName(i), reader[i].GetType());
        }

        /// <summary>
        /// Counts the rows the query would return by wrapping it as a derived table. SQL Server
        /// rejects ORDER BY in a derived table without TOP or OFFSET, so a trailing ORDER BY is cut
        /// off, but only when no ')' follows it; an ORDER BY followed by ')' is treated as part of
        /// a subquery. Example: SELECT Id FROM T ORDER BY Id is counted as SELECT TOP 1 COUNT(*)
        /// OVER () AS [RowCont] FROM ( SELECT Id FROM T ) r.
        /// </summary>
        private int? GetTotalRows(SqlCommand cmd)
        {
            SqlCommand cmdClone = cmd.Clone();
            string commandCloneTextTemp = cmdClone.CommandText;
            int indexOfOrderByClause = commandCloneTextTemp.LastIndexOf("order by", StringComparison.InvariantCultureIgnoreCase);

            //Este condicional verifica que en caso de contener un order by, este mismo no este dentro de un sub querie.
            if (indexOfOrderByClause > -1 && commandCloneTextTemp.Substring(indexOfOrderByClause).IndexOf(')') == -1)
                commandCloneTextTemp = commandCloneTextTemp.Substring(0, indexOfOrderByClause); //Corta un query a partir del order by

            cmdClone.CommandText = "SELECT TOP 1 COUNT(*) OVER () AS [RowCont] FROM ( " + commandCloneTextTemp + " ) r";

            var reader = cmdClone.ExecuteReader();

            // No row back means nothing to count, and null is returned.
            if (reader.Read()) /* Aqui obtengo los registros */
            {
                var ret = int.Parse(reader["RowCont"].ToString()); /* Aqui asogno los registros */
                reader.Close();
                return ret; /* Aqui retorna los registros totales */
            }

            reader.Close();
            return null;
        }
        private void AddBoundaryVariables(SqlCommand cmd)
        {
            // Parameters are added only when the text names them, so queries without boundaries
            // run unchanged.
            if (cmd.CommandText.Contains("@LowerBoundary") && CommandType == CommandType.Text)
                cmd.Parameters.AddWithValue("@LowerBoundary", LowerBoundary ?? (object)DBNull.Value);
            if (cmd.CommandText.Contains("@UpperBoundary") && CommandType == CommandType.Text)
                cmd.Parameters.AddWithValue("@UpperBoundary", UpperBoundary ?? (object)DBNull.Value);
        }
        /// <summary>
        /// Pages only text queries that contain ORDER BY, and only when SetSize and BatchSize are
        /// positive, since OFFSET/FETCH needs an ORDER BY. If the placeholders are present,
        /// RowOffset and SetSize are put in their place; otherwise the clause is appended. Example:
        /// RowOffset 200 and SetSize 100 append OFFSET 200 ROWS FETCH NEXT 100 ROWS ONLY.
        /// </summary>
        private string ProcessBatchCommand(SqlCommand cmd)
        {
            if (SetSize > 0 && BatchSize > 0 && cmd.CommandText.ToUpper().Contains("ORDER BY") && CommandType == CommandType.Text)
            {
                //Si dentro del comando se encuentra OFFSET - RECORDS o TOTAL - CONT entonces no se le agrega nada al comando.
                if (cmd.CommandText.ToUpper().Contains("{OFFSET-RECORD}") || cmd.CommandText.ToUpper().Contains("{TOTAL-RECORD}"))
                    return cmd.CommandText.Replace("{OFFSET-RECORD}", RowOffset.ToString())
                                                .Replace("{TOTAL-RECORD}", SetSize.ToString());
                else
                {
                    // else se le agrega la condicion donde se completa el numero de bloque de batch.
                    var cmdText = cmd.CommandText + " OFFSET " + RowOffset + " ROWS FETCH NEXT " + SetSize + " ROWS ONLY ";
                    DbUtil.Parse(cmdText);
                    return cmdText;
                }
                
            }
            // Any other command runs without paging.
            return cmd.CommandText;
        }

        #endregion
    }
}
