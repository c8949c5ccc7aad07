namespace VallaLio.Business.Etl.Service.Etl
{
    using System.Collections.Generic;

    public interface IFieldName
    {
        IEnumerable<string> GetFieldNames();
    }
}
