namespace VallaLio.Business.Etl.Service.Etl
{
    using System.Collections.Generic;

    public interface ITransform
    {
        /// <summary>
        /// The destination fields, in mapping order.
        /// </summary>
        IEnumerable<string> GetMappedDestinationFields();
    }
}
