// Stand-in for the maker's data framework, which can't be had: only the members the ETL library uses.
namespace VallaLio.Seed.NLayer.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;

    /// <summary>
    /// The entities of one type in a data context.
    /// </summary>
    public interface IDataView<T, TKey> where T : class
    {
        IEnumerable<T> Query(Expression<Func<T, bool>> predicate);

        T GetFirst(Expression<Func<T, bool>> predicate);

        T Get(TKey id);

        /// <summary>
        /// Stages the entity; the context's ApplyChanges stores it.
        /// </summary>
        void Modify(T entity);
    }
}
