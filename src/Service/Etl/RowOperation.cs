namespace VallaLio.Business.Etl.Service.Etl
{
    public enum RowOperation
    {
        None,
        Insert,
        Update,
        Delete
    }
}
