// Stand-in for the maker's data context, which can't be had: it keeps the entities in memory.
namespace VallaLio.Seed.NLayer.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using VallaLio.Seed.NLayer.Domain;

    /// <summary>
    /// Keeps entities in memory. Storing an entity stores the entities it holds too, and gives the next Id of its
    /// type to an EntityAutoInc whose Id is 0.
    /// </summary>
    public class DataContext : IDataContext
    {
        private readonly List<object> entities = new List<object>();
        private readonly List<object> staged = new List<object>();

        public DataContext Add(object entity)
        {
            Store(entity, new HashSet<object>());
            return this;
        }

        public IDataView<T, TKey> GetView<T, TKey>() where T : class
        {
            return new DataView<T, TKey>(this);
        }

        /// <summary>
        /// The stand-in stores what was staged whatever acceptAllChangesOnSuccess says.
        /// </summary>
        public void ApplyChanges(bool acceptAllChangesOnSuccess)
        {
            foreach (var entity in staged)
                Store(entity, new HashSet<object>());
            staged.Clear();
        }

        private void Store(object entity, HashSet<object> visited)
        {
            if (!visited.Add(entity))
                return;

            var autoInc = entity as EntityAutoInc;
            if (autoInc != null && autoInc.Id == 0)
                autoInc.Id = entities.OfType<EntityAutoInc>().Where(e => e.GetType() == entity.GetType()).Select(e => e.Id).DefaultIfEmpty().Max() + 1;
            if (!entities.Contains(entity))
                entities.Add(entity);

            foreach (var property in entity.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
            {
                var value = property.GetValue(entity);
                if (value is EntityAutoInc)
                    Store(value, visited);
                else if (value is IEnumerable<EntityAutoInc> children)
                    foreach (var child in children.ToList())
                        Store(child, visited);
            }
        }

        private class DataView<T, TKey> : IDataView<T, TKey> where T : class
        {
            private readonly DataContext context;

            public DataView(DataContext context)
            {
                this.context = context;
            }

            public IEnumerable<T> Query(Expression<Func<T, bool>> predicate)
            {
                return context.entities.OfType<T>().Where(predicate.Compile()).ToList();
            }

            public T GetFirst(Expression<Func<T, bool>> predicate)
            {
                return context.entities.OfType<T>().FirstOrDefault(predicate.Compile());
            }

            public T Get(TKey id)
            {
                return context.entities.OfType<T>().FirstOrDefault(e => Equals(((EntityAutoInc)(object)e).Id, id));
            }

            public void Modify(T entity)
            {
                context.staged.Add(entity);
            }
        }
    }
}
