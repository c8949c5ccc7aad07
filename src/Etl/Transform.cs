using VallaLio.Business.Etl.Domain.Etl.Sql;
using VallaLio.Business.Etl.Domain.EtlContext;
using VallaLio.Business.Etl.Service.Etl;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VallaLio.Business.Etl.Domain.Etl
{
    /// <summary>
    /// Reads the source set by set, maps each row's fields and sends the mapped row to the destination.
    /// </summary>
    public class Transform : ITransform
    {
        private readonly List<KeyValuePair<string, DestinationMapping>> mappings = new List<KeyValuePair<string, DestinationMapping>>();

        public Transform(ISource src, IDestination dst)
        {
            Src = src;
            Dst = dst;
            Logs = new List<EtlOperationExecutionLog>();
        }

        #region  ---------- Public properties ----------

        public ISource Src { get; private set; }

        public IDestination Dst { get; private set; }

        /// <summary>
        /// One log for each set read.
        /// </summary>
        public List<EtlOperationExecutionLog> Logs { get; private set; }

        #endregion

        #region  ---------- Protected properties ----------

        protected Func<IRow, object, RowOperation> GetRowOperation { get; set; }

        #endregion

        #region  ---------- Public Methods ----------

        /// <summary>
        /// Maps a source field to the destination field of the same name.
        /// </summary>
        public Transform Map(string field)
        {
            return Map(field, field);
        }

        public Transform Map(string sourceField, string destinationField, Func<object, object> transform = null)
        {
            mappings.Add(new KeyValuePair<string, DestinationMapping>(sourceField, new DestinationMapping { Field = destinationField, Transform = transform }));
            return this;
        }

        /// <summary>
        /// The function is given the mapped row and the source row. Without it, or when it answers None, the
        /// destination chooses.
        /// </summary>
        public Transform DetermineOperation(Func<IRow, object, RowOperation> func)
        {
            GetRowOperation = func;
            return this;
        }

        public IEnumerable<string> GetMappedDestinationFields()
        {
            return mappings.Select(m => m.Value.Field);
        }

        public void Execute()
        {
            Dst.InTransformContext(this, () => Src.InTransformContext(this, () =>
            {
                do
                {
                    foreach (var srcRow in Src.Rows)
                    {
                        var row = new DictionaryRow { Position = srcRow.Position, IsLastRow = srcRow.IsLastRow };
                        foreach (var mapping in mappings)
                        {
                            var value = srcRow[mapping.Key];
                            row[mapping.Value.Field] = mapping.Value.Transform != null ? mapping.Value.Transform(value) : value;
                        }

                        switch (GetRowOperation != null ? GetRowOperation(row, srcRow) : RowOperation.None)
                        {
                            case RowOperation.Insert:
                                Dst.Insert(row);
                                break;
                            case RowOperation.Update:
                                Dst.Update(row);
                                break;
                            case RowOperation.Delete:
                                Dst.Delete(row);
                                break;
                            default:
                                Dst.Process(row);
                                break;
                        }
                    }

                    var log = new EtlOperationExecutionLog { Status = "OK", StatusMessage = "Completed", LastRun = DateTimeOffset.UtcNow };
                    if (Src is SqlSource src)
                    {
                        log.RowOffset = src.RowOffset;
                        log.SetOffset = src.SetOffset;
                        log.BatchOffset = src.BatchOffset;
                    }
                    Logs.Add(log);
                }
                while (Src.ProcessNextSet());
            }));
        }

        #endregion
    }
}
