namespace VallaLio.Business.Etl.Service.Etl
{
    using System;

    public interface IDestination
    {
        /// <summary>
        /// Runs the transform's action once the destination is ready to take rows.
        /// </summary>
        void InTransformContext(ITransform t, Action action);

        /// <summary>
        /// Sends the row to the operation that the destination chooses for it.
        /// </summary>
        void Process(IRow row);

        void Insert(IRow row);

        void Update(IRow row);

        void Delete(IRow row);
    }
}
