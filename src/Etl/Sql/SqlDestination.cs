/*
 * Writes incoming rows to a SQL Server table, sending each row to an insert, update or delete
 * delegate and grouping writes into transactions of SetSize rows when doTran is set. Builder calls
 * such as ToTable, the *WithCommand methods and DetermineOperation only store delegates and flags;
 * nothing touches the database until InTransformContext gets a connection from WithConnection.
 * That method stores the connection in activeConn, runs the pre-transform hook, fills in missing
 * update and delete commands from the table's primary key, optionally empties the table and wraps
 * the transform in IDENTITY_INSERT, then runs the post-transform hook. Process, Insert, Update and
 * Delete must run inside that transform, because they use activeConn and the shared activeTran.
 */
using VallaLio.Business.Etl.Service.Etl;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using VallaLio.Business.Etl.Service.Utils;


namespace VallaLio.Business.Etl.Domain.Etl.Sql
{
    /// <summary>
    /// Operaciones finales SQL Server, cambios en tablas
    /// </summary>
    public class SqlDestination : SqlBase, IDestination
    {
        /// <summary>
        /// Connection given by WithConnection for the current transform; it is null until
        /// InTransformContext runs, and every row delegate and every BeginTransaction call uses it.
        /// </summary>
        private SqlConnection activeConn;
        /// <summary>
        /// Transaction of the current set, shared by the insert, update and delete paths; command
        /// factories copy it onto each command before it runs, and it is set back to null after a
        /// commit.
        /// </summary>
        private SqlTransaction activeTran;
        /// <summary>
        /// Set by IdentityInsert; makes InTransformContext turn IDENTITY_INSERT on before the
        /// transform and off after it.
        /// </summary>
        private bool identInsert;
        /// <summary>
        /// Set by DeleteFirst; empties the whole table before the transform, but only for a
        /// TableDirect destination.
        /// </summary>
        private bool deleteFirst;
        public SqlDestination()
        {
            // Until DetermineOperation replaces it, every row is treated as an insert.
            GetRowOperation = x => RowOperation.Insert;
        }
        protected Action<SqlConnection> DoPreTransform { get; set; }

        protected Action<SqlConnection> DoPostTransform { get; set; }

        protected Action<SqlConnection, IRow> DoInsert { get; set; }

        protected Action<SqlConnection, IRow> DoUpdate { get; set; }

        protected Action<SqlConnection, IRow> DoDelete { get; set; }

        protected Func<IRow, RowOperation> GetRowOperation { get; set; }

        /// <summary>
        /// Points the destination at a table, builds its escaped, schema-qualified name and
        /// installs a parameterized INSERT that is built on the first row. Setting CommandType to
        /// TableDirect is what later turns on the generated update and delete commands and
        /// DeleteFirst. With no schema, only the escaped table name is used.
        /// </summary>
        public SqlDestination ToTable(string tableName, string schema = null)
        {
            CommandText = tableName;
            Schema = schema;
            DestinationTableWithSchema = (Schema != null ? DbUtil.SqlServerEscapeTableOrColumnName(Schema) + "." : string.Empty) +
            DbUtil.SqlServerEscapeTableOrColumnName(CommandText);
            CommandType = CommandType.TableDirect;
            // The command and its SQL text are captured by the closure, so one command is built on
            // the first row and reused for every later row of this destination.
            SqlCommand cmd = null;
            var sqlInsert = new StringBuilder();
            return InsertWithCommand((conn, row) =>
            {
                if (cmd == null)
                {
                    // The column list comes from the first row's fields, and later rows are bound
                    // by their own field names, so they need the same fields for the parameters to
                    // match. Example: fields Id and Name give INSERT INTO <table> (Id,Name) VALUES
                    // (@Id,@Name).
                    string[] columns = row.Fields.ToArray();
                    sqlInsert.Append("INSERT INTO " + DestinationTableWithSchema + " (");
                    sqlInsert.Append(string.Join(",", columns));
                    sqlInsert.Append(") VALUES (");
                    string[] parameters = columns.Select(c => "@" + c).ToArray();
                    sqlInsert.Append(string.Join(",", parameters));
                    sqlInsert.Append(")");
                    cmd = conn.CreateCommand();

                    cmd.CommandTimeout = CommandTimeout;
                    cmd.Transaction = activeTran;
                    cmd.CommandText = sqlInsert.ToString();
                }
                else
                {
                    // The transaction is set again on each row because a new one begins at each
                    // set start; parameters are cleared so the previous row's values do not stay
                    // behind.
                    cmd.Transaction = activeTran;
                    cmd.Parameters.Clear();
                }
                foreach (var c in row.Fields)
                {
                    var val = row[c];
                    // Null field values are bound as DBNull.Value so they reach SQL Server as
                    // NULL.
                    cmd.Parameters.AddWithValue(c, val ?? DBNull.Value);
                }
                return cmd;
            });
        }

        public SqlDestination Connection(string connString)
        {
            ConnectionString = connString;
            return this;
        }
        public SqlDestination Connection(SqlConnection conn)
        {
            ConnectionObject = conn;
            return this;
        }

        public SqlDestination PreTransform(Action<SqlConnection> action)
        {
            DoPreTransform = action;
            return this;
        }

        public SqlDestination PostTransform(Action<SqlConnection> action)
        {
            DoPostTransform = action;
            return this;
        }

        /// <summary>
        /// Wraps a command factory as the insert action and adds transactions per set when doTran
        /// is set. A row whose Position % SetSize == 1 begins a transaction before its command
        /// runs; a row at a multiple of SetSize, or the last row, commits it afterwards. Example
        /// with SetSize 3 and 5 rows: row 1 begins, row 3 commits, row 4 begins and row 5 commits
        /// as the last row.
        /// </summary>
        public SqlDestination InsertWithCommand(Func<SqlConnection, IRow, SqlCommand> func)
        {
            return InsertWithAction((conn, row) =>
            {                    
                if (doTran && row.Position % SetSize == 1)
                {
                    Console.WriteLine("--------------------------------------- \n");
                    Console.WriteLine("Inicia transaccion");
                    // BeginTransaction needs activeConn, so this works only inside
                    // InTransformContext; the factory must then copy activeTran onto its command,
                    // as the ToTable factory does.
                    activeTran = activeConn.BeginTransaction() ;
                }
                Console.WriteLine("Insert \n");
                // The factory is called after the transaction has begun, so the command it returns
                // can be enlisted in it.
                func(conn, row).ExecuteNonQuery();               

                if (SetSize > 0 && doTran)
                {
                    Console.WriteLine("Row number: " + row.Position + "\n Last row?: " + row.IsLastRow);
                    if (row.Position % SetSize == 0 || row.IsLastRow)
                    {
                        Console.WriteLine("Commit transaccion");
                        // Commits only if a transaction is open; disposing it and clearing the
                        // field leaves room for the next set's begin.
                        if (activeTran != null)
                        {
                            activeTran.Commit();
                            activeTran.Dispose();
                            activeTran = null;
                        }
                    }
                }
     
            });
        }

        /// <summary>
        /// Same per-set transaction handling as InsertWithCommand, applied to the update action,
        /// with one difference: if a transaction is still open when a set starts, it is rolled back
        /// before a new one begins, so its uncommitted writes are discarded.
        /// </summary>
        public SqlDestination UpdateWithCommand(Func<SqlConnection, IRow, SqlCommand> func)
        {
            return UpdateWithAction((conn, row) =>
            {
                if (doTran && row.Position % SetSize == 1) 
                {
                    Console.WriteLine("--------------------------------------- \n");
                    Console.WriteLine("Inicia transaccion");
                    if (activeTran != null)
                        activeTran.Rollback();

                    activeTran = activeConn.BeginTransaction();
                    
                }
                Console.WriteLine("Update \n");
                func(conn, row).ExecuteNonQuery();

                if (SetSize > 0 && doTran)
                {
                    Console.WriteLine("Row number: " + row.Position + "\n Last row?: " + row.IsLastRow);
                    if (row.Position % SetSize == 0 || row.IsLastRow)
                    {
                        Console.WriteLine("Commit transaccion");
                        if (activeTran != null)
                        {
                            activeTran.Commit();
                            activeTran.Dispose();
                            activeTran = null;
                        }
                    }
                }

            });
        }

        /// <summary>
        /// Deletes open no set transaction; the command factory decides which transaction, if any,
        /// the command uses. A delete that ends a set commits the transaction its set opened.
        /// </summary>
        public SqlDestination DeleteWithCommand(Func<SqlConnection, IRow, SqlCommand> func)
        {
            return DeleteWithAction((conn, row) =>
            {
                func(conn, row).ExecuteNonQuery();

                // Commits only at a set boundary or on the last row, and only if a transaction
                // begun at an insert or update set start is still open.
                if (SetSize > 0 && doTran && (row.Position % SetSize == 0 || row.IsLastRow) && activeTran != null)
                {
                    activeTran.Commit();
                    activeTran.Dispose();
                    activeTran = null;
                }
            });
        }

        /// <summary>
        /// Stores the raw delegate; the *WithCommand methods route through these setters, so a
        /// later call here replaces the wrapped version.
        /// </summary>
        public SqlDestination InsertWithAction(Action<SqlConnection, IRow> action)
        {
            DoInsert = action;
            return this;
        }

        public SqlDestination UpdateWithAction(Action<SqlConnection, IRow> action)
        {
            DoUpdate = action;
            return this;
        }

        public SqlDestination DeleteWithAction(Action<SqlConnection, IRow> action)
        {
            DoDelete = action;
            return this;
        }

        /// <summary>
        /// The returned operation decides which delegate Process calls for each row.
        /// </summary>
        public SqlDestination DetermineOperation(Func<IRow, RowOperation> func)
        {
            GetRowOperation = func;
            return this;
        }

        public SqlDestination IdentityInsert()
        {
            identInsert = true;
            return this;
        }

        /// <summary>
        /// Has an effect only for a TableDirect destination, that is, after ToTable.
        /// </summary>
        public SqlDestination DeleteFirst(bool value)
        {
            deleteFirst = value;
            return this;
        }

        #region Implementation of IDestination
        /// <summary>
        /// Runs the whole transform on the connection that WithConnection supplies. The order
        /// matters: the generated update and delete commands are built on this connection before
        /// any row arrives, and IDENTITY_INSERT is a session setting that applies only to commands
        /// on the same connection.
        /// </summary>
        void IDestination.InTransformContext(ITransform t, Action action)
        {
            WithConnection(conn =>
            {
                // Stored before any hook runs, so the row delegates and the transaction starts
                // inside action() use this same connection.
                activeConn = conn;

                if (DoPreTransform != null)
                    DoPreTransform(conn);

                // Built here and not in ToTable because finding the primary key needs an open
                // connection and the mapped fields of transform t.
                if (CommandType == CommandType.TableDirect)
                    EnsureMissingOperationsForTable(t, conn);

                if (deleteFirst && CommandType == CommandType.TableDirect)
                {
                    // Runs with no transaction, before any set transaction exists, so the table is
                    // emptied apart from the later commits.
                    var c = conn.CreateCommand();
                    c.CommandTimeout = CommandTimeout;
                    c.CommandText = "DELETE FROM " + DestinationTableWithSchema;
                    c.ExecuteNonQuery();

                }

                if (identInsert)
                {
                    var c = conn.CreateCommand();
                    c.CommandTimeout = CommandTimeout;
                    // SQL Server accepts explicit values in an identity column only while this is
                    // ON, and only one table per session can have it ON at a time, so it is turned
                    // off again after the transform.
                    c.CommandText = "SET IDENTITY_INSERT " + DestinationTableWithSchema + " ON";
                    c.ExecuteNonQuery();
                }

                action(); //<======= Se realizan las operaciones de transformación, como extraer y cargar registros.

                // If action() throws, this step and the post-transform hook are skipped.
                if (identInsert)
                {
                    var c = conn.CreateCommand();
                    c.CommandTimeout = CommandTimeout;
                    c.CommandText = "SET IDENTITY_INSERT " + DestinationTableWithSchema + " OFF";
                    c.ExecuteNonQuery();
                }


                if (DoPostTransform != null)
                    DoPostTransform(conn);
            });

        }

        /// <summary>
        /// Dispatches on GetRowOperation: None is written as an insert, and any value other than
        /// Insert, Update, Delete or None is ignored.
        /// </summary>
        void IDestination.Process(IRow row)
        {
            var op = GetRowOperation(row);
            switch (op)
            {
                case RowOperation.Insert:
                case RowOperation.None:
                    DoInsert(activeConn, row);
                    break;
                case RowOperation.Update:
                    DoUpdate(activeConn, row);
                    break;
                case RowOperation.Delete:
                    DoDelete(activeConn, row);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// These bypass GetRowOperation and call the stored delegate directly; each needs
        /// activeConn, so calls must come from inside InTransformContext's action.
        /// </summary>
        void IDestination.Insert(IRow row)
        {
            DoInsert(activeConn, row);
        }

        void IDestination.Update(IRow row)
        {
            DoUpdate(activeConn, row);
        }

        void IDestination.Delete(IRow row)
        {
            DoDelete(activeConn, row);
        }
        /// <summary>
        /// Generates an UPDATE and/or a DELETE only for the delegates still unset, keyed on the
        /// table's primary key as read by DbUtil. If the table has no primary key columns, nothing
        /// is generated and the unset delegates stay null. Each generated command is created once
        /// on conn and reused for every row, with its parameters rebuilt for each row.
        /// </summary>
        private void EnsureMissingOperationsForTable(ITransform t, SqlConnection conn)
        {
            if (DoUpdate == null || DoDelete == null)
            {
                var pkFields = DbUtil.GetSqlServerPrimaryKeys(conn, CommandText, Schema);
                if (pkFields.Count > 0)
                {
                    if (DoUpdate == null)
                    {                        

                        string[] where;
                        string[] columns;

                        // By default the SET columns are the transform's mapped destination fields
                        // minus the key columns, so key columns are not overwritten.
                        var updateFields = t.GetMappedDestinationFields().Where(c => !pkFields.Contains(c));
                        var sqlUpdate = new StringBuilder();

                        // A non-empty UpdateColumns replaces the SET list and a non-empty
                        // UpdateWhereColumns replaces the WHERE list. Example: mapped fields Id,
                        // Name and Age with key Id give UPDATE <table> SET Name=@Name,Age=@Age
                        // WHERE Id=@Id, with each column escaped by DbUtil.
                        if (UpdateColumns != null && UpdateColumns.Any())
                            columns =
                            UpdateColumns.Select(
                            c => DbUtil.SqlServerEscapeTableOrColumnName(c) + "=@" + c).ToArray();
                        else
                        columns =
                            updateFields.Select(
                                c => DbUtil.SqlServerEscapeTableOrColumnName(c) + "=@" + c).ToArray();

                        if (UpdateWhereColumns != null && UpdateWhereColumns.Any())
                            where = UpdateWhereColumns.Select(c => DbUtil.SqlServerEscapeTableOrColumnName(c) + "=@" + c
                            ).ToArray();
                        else
                            where =
                            pkFields.Select(
                                c => DbUtil.SqlServerEscapeTableOrColumnName(c) + "=@" + c).ToArray();

                        sqlUpdate.Append("UPDATE " + DestinationTableWithSchema + " SET ");
                        sqlUpdate.Append(string.Join(",", columns));
                        sqlUpdate.Append(" WHERE ");
                        sqlUpdate.Append(string.Join(" AND ", where));

                        var cmd = conn.CreateCommand();
                        cmd.CommandTimeout = CommandTimeout;
                        cmd.CommandText = sqlUpdate.ToString();

                        UpdateWithCommand((conn2, row) =>
                        {
                            cmd.Parameters.Clear();
                            // Each row supplies values for the non-key mapped fields and for the
                            // key fields, looked up by name in the row.
                            foreach (var c in updateFields)
                            {
                                var val = row[c];
                                cmd.Parameters.AddWithValue(c, val ?? DBNull.Value);
                            }
                            foreach (var c in pkFields)
                            {
                                var val = row[c];
                                cmd.Parameters.AddWithValue(c, val ?? DBNull.Value);
                            }
                            // Set after binding so the command joins whichever set transaction is
                            // current.
                            cmd.Transaction = activeTran;
                            return cmd;
                        });
                    }
                    if (DoDelete == null)
                    {
                        var sqlDelete = new StringBuilder();
                        // The WHERE clause uses only the primary key: key Id gives DELETE FROM
                        // <table> WHERE Id=@Id.
                        var where = pkFields.Select(c => DbUtil.SqlServerEscapeTableOrColumnName(c) + "=@" + c).ToArray();
                        sqlDelete.Append("DELETE FROM " + DestinationTableWithSchema);
                        sqlDelete.Append(" WHERE ");
                        sqlDelete.Append(string.Join(" AND ", where));

                        var cmd = conn.CreateCommand();
                        cmd.CommandTimeout = CommandTimeout;
                        cmd.CommandText = sqlDelete.ToString();

                        DeleteWithCommand((conn2, row) =>
                        {
                            cmd.Parameters.Clear();
                            // Every row field becomes a parameter, so the row must carry each key
                            // column under the key's own name.
                            foreach (var c in row.Fields)
                            {
                                var val = row[c];
                                cmd.Parameters.AddWithValue(c, val ?? DBNull.Value);
                            }
                            cmd.Transaction = activeTran;
                            return cmd;
                        });
                    }
                }
            }
        }
        #endregion
    }
}
