// Stand-in for the maker's data framework, which can't be had: only the members the ETL library uses.
namespace VallaLio.Seed.NLayer.Data
{
    public interface IDataContext
    {
        IDataView<T, TKey> GetView<T, TKey>() where T : class;

        /// <summary>
        /// Stores what the views staged.
        /// </summary>
        void ApplyChanges(bool acceptAllChangesOnSuccess);
    }
}
