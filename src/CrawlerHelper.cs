/*
 * Crawler helpers. SetCustomAsync walks an entity's metadata and, for each entity-typed property,
 * builds a primary-key filter from the object's key values and has the data connector fill it. It
 * recurses into custom embedded children, including each element of array children. SplitObjects
 * groups items into batches by the summed file size of each batch. GetEventById picks an event by
 * the position of its id in a parallel id list. GetStringId joins an object's key values into one
 * id string.
 */
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using Briraria.Platform.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Platform.Search.Indexer.Services.Crawler;

internal static class CrawlerHelper
{
    internal static async Task SetCustomAsync(
        SourceMetadata metadata,
        SourceMetadata.Entity entity,
        Type entityType,
        object obj,
        IDataConnectorService dataConnector,
        IDbContext dbContext,
        IDictionary<string, Dictionary<string, DataFileInfo>> files = null,
        CancellationToken cancellationToken = default)
    {
        files ??= new Dictionary<string, Dictionary<string, DataFileInfo>>();
        var objectType = obj.GetType();

        // && binds tighter than ||, so embedded entities are taken only when marked Custom. ToList
        // fixes the set before the loop awaits.
        foreach (var prop in entity.Properties.Where(p => p.Type == SourceMetadata.PropertyType.Entity ||
                                                          p.Type == SourceMetadata.PropertyType.EmbeddedEntity && p.EntityParams.Custom)
                                              .ToList())
        {
            if (prop.Type == SourceMetadata.PropertyType.Entity)
            {
                // Entity properties set to use fields instead of the entity are rejected with an
                // exception.
                if (prop.EntityParams?.GetFieldsInsteadEntity == true)
                {
                    throw new NotSupportedException();
                }
                
                var customEntity = new ExpandoObject();
                var customEntityObj = (IDictionary<string, object>)customEntity;

                var keys = entity.Properties.Where(p => p.IsPrimaryKey).Select(p => p.GetName);
                // Key values are read from obj by member name into an expando, which stands as the
                // single id row for the filter; duplicate key names would make ToDictionary throw.
                foreach (var (name, id) in keys.ToDictionary(f => f, f => objectType.GetPropertyOrField(f).Item1.GetValue(obj)))
                {
                    customEntityObj[name] = id;
                }

                var typeParam = ExpressionHelper.GetExpressionParameter(entityType);
                var filter = ExpressionHelper.GetWhereIdExpression(entityType, new object[] { customEntity },
                    entity.Properties.Where(e => e.IsPrimaryKey).ToArray(), typeParam, dbContext).Item1;

                // The fill uses the current entity's source name and key filter, once for each
                // Entity property matched.
                await dataConnector.FillCustomAsync(obj, entity.NameInSource, filter, typeParam, cancellationToken);
            }
            else
            {
                // The child's declared type comes from a property of entityType, but its value is
                // read from a field of the object; either lookup failing throws.
                var childEntityType = entityType.GetProperty(prop.Name)?.PropertyType
                                      ?? throw new NotSupportedException($"Свойство {prop.Name} не найдено в типе Entity {entityType.Name}");

                var child = (objectType.GetField(prop.GetName)
                             ?? throw new NotSupportedException($"Поле {prop.Name} не найдено в типе переданного объекта")).GetValue(obj);

                // Single throws unless exactly one metadata entity has the referenced name.
                var childEntity = metadata.Entities.Single(e => e.Name == prop.EntityParams.Name);

                object[] children;

                // A null child has nothing to fill. An array value is recursed per element with the
                // element type, so each element is filled against the child entity.
                if (child is null) continue;
                if (child.GetType().IsArray)
                {
                    children = (object[])child;
                    // Recursion needs the element type, not the array type.
                    childEntityType = childEntityType.GetArrayElementType();
                }
                else
                {
                    children = new[]{child};
                }

                foreach (var c in children)
                {

                    await SetCustomAsync(metadata, childEntity, childEntityType, c, dataConnector, dbContext, files, cancellationToken);
                }
            }
        }
    }

    /// <summary>
    /// Example with maxSize 100 and sizes 60, 30, 20: 60 opens a batch; 60+30=90 stays; 90+20=110
    /// &gt;= 100 closes [60,30] and starts [20]. An item larger than maxSize still gets its own
    /// batch.
    /// </summary>
    internal static ICollection<IReadOnlyCollection<object>> SplitObjects(IEnumerable<object> items,
        Dictionary<object, DataFileInfo> fileInfos, long maxSize)
    {
        // With no file info at all, every item goes into one batch, even an empty one.
        if (fileInfos.Values.Count < 1)
        {
            return new List<IReadOnlyCollection<object>>
                   {
                       items.ToList()
                   };
        }

        var allBatches = new List<IReadOnlyCollection<object>>();
        var currentBatch = new List<object>();
        long currentBatchSize = 0L;
        foreach (var item in items)
        {
            // Items without a file count as 0; a null size is written back as 0 on the file info.
            var itemSize = !fileInfos.TryGetValue(item, out var file) ? 0 : file.SizeInBytes ?? (file.SizeInBytes = 0).Value;
            if (currentBatch.Count > 0 && currentBatchSize + itemSize >= maxSize )
            {
                allBatches.Add(currentBatch);
                currentBatchSize = 0L;
                currentBatch = new List<object>();
            }
            currentBatchSize += itemSize;
            currentBatch.Add(item);
        }

        if (currentBatch.Count > 0)
        {
            allBatches.Add(currentBatch);
        }

        return allBatches;
    }

    // Вынесено сюда, чтобы исключить большие выделения памяти в продуктовом коде
    internal static T GetEventById<T>(IReadOnlyList<T> events, IList<string> idEvents, string searchId, ILogger logger) where T: BaseQueueEvent
    {
        // Lists that are missing or differ in length are logged, and null is returned instead of
        // throwing.
        if (events == null || idEvents == null || events.Count != idEvents.Count)
        {
            logger.LogError("[DLQ].GetEventById => list events is incorrect");
            return default;
        }

        // The first matching id gives the index into events, because both lists run in parallel.
        var index = idEvents.IndexOf(searchId);
        if (index == -1)
        {
            throw new InvalidOperationException($"GetEventById => entityId {searchId} not found in list events");
        }

        return events[index];
    }

    internal static string GetStringId(object dynamicObject, IEnumerable<SourceMetadata.Property> keyProperties)
    {
        Type objType = dynamicObject.GetType();
        // Key values join in the order given, e.g. 5 and "a" give "5;a"; a null value becomes an
        // empty part.
        return string.Join(';', keyProperties.Select(property => objType.GetPropertyOrField(property.GetName).Item1.GetValue(dynamicObject)));
    }
}
