// Stands in for nopCommerce (Nop.Data): entities kept as JSON files, one a type, under App_Data/ of the root.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Infrastructure;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }

        Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);

        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);

        Task DeleteAsync(TEntity entity, bool publishEvent = true);
    }

    public class JsonRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private static readonly object _lock = new();
        private readonly string _filePath;

        public JsonRepository(INopFileProvider fileProvider)
        {
            _filePath = fileProvider.MapPath($"App_Data/{typeof(TEntity).Name}.json");
        }

        private List<TEntity> Load() =>
            File.Exists(_filePath) ? JsonSerializer.Deserialize<List<TEntity>>(File.ReadAllText(_filePath)) : new List<TEntity>();

        private Task ChangeAsync(System.Action<List<TEntity>> change)
        {
            lock (_lock)
            {
                var entities = Load();
                change(entities);
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                File.WriteAllText(_filePath, JsonSerializer.Serialize(entities));
            }

            return Task.CompletedTask;
        }

        public IQueryable<TEntity> Table
        {
            get
            {
                lock (_lock)
                    return Load().AsQueryable();
            }
        }

        /// <summary>
        /// publishEvent is ignored in this stub and no event is published, unlike nopCommerce's
        /// repository, which publishes an entity event when the flag is true.
        /// </summary>
        public Task InsertAsync(IList<TEntity> entities, bool publishEvent = true) => ChangeAsync(all =>
        {
            foreach (var entity in entities)
            {
                entity.Id = all.Count == 0 ? 1 : all.Max(e => e.Id) + 1;
                all.Add(entity);
            }
        });

        public Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true) => ChangeAsync(all =>
        {
            foreach (var entity in entities)
                all[all.FindIndex(e => e.Id == entity.Id)] = entity;
        });

        public Task DeleteAsync(TEntity entity, bool publishEvent = true) => ChangeAsync(all => all.RemoveAll(e => e.Id == entity.Id));
    }
}
