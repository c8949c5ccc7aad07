// Stand-in for the maker's data framework, which can't be had: only the members the ETL library uses.
namespace VallaLio.Seed.NLayer.Domain
{
    /// <summary>
    /// An entity whose int Id the store gives when it is first saved.
    /// </summary>
    public abstract class EntityAutoInc
    {
        public int Id { get; set; }
    }
}
