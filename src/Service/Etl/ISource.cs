namespace VallaLio.Business.Etl.Service.Etl
{
    using System;
    using System.Collections.Generic;

    public interface ISource
    {
        IEnumerable<IRow> Rows { get; }

        /// <summary>
        /// Called after a set is read: true while another set remains to be read.
        /// </summary>
        bool ProcessNextSet();

        void InTransformContext(ITransform t, Action action);
    }
}
