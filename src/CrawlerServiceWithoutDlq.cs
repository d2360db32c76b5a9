/*
 * Pulls update and reindex events from a queue in parallel workers and keeps a search index in
 * step with the source data. Each worker opens its own service scope and loads the source metadata
 * once. It then keeps taking batches until both queues return nothing, trying update events before
 * reindex events each time. A batch is split by the entity each event names, and the entity's rows
 * are read through a primary-key filter built from the event ids. The rows are projected into a
 * generated type, with file content inlined as base64 when the entity has file properties, then
 * custom values are filled and the rows are written to the index after stale ids are removed.
 * Messages are acknowledged only after every entity group of the batch has been indexed without an
 * exception.
 */
using Briraria.Platform.GraphQL.Services;
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler;
using Briraria.Platform.Search.Indexer.Services.Components.Crawler.Events;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Search.Indexer.Services.Components.MetadataTypeBuilder;
using Briraria.Platform.Search.Indexer.Services.Extensions;
using Briraria.Platform.Settings.Search.Indexer;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Extensions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;
using static Briraria.Platform.Search.Indexer.Services.Extensions.ExpressionHelper;
using SourceMetadata = Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;

namespace Briraria.Platform.Search.Indexer.Services.Crawler
{
    /// <inheritdoc/>
    public class CrawlerServiceWithoutDlq : ICrawlerService
    {
        /// <summary>
        /// Supplies the number of parallel workers (IndexThreadsCount) and the largest batch taken
        /// from a queue per read (MaxItemsGetCount).
        /// </summary>
        private CrawlerCfg _crawlerSettings;
        private readonly IMetadataTypeBuilder _metadataTypeBuilder;
        private readonly ILogger<CrawlerServiceWithoutDlq> _logger;
        private readonly IIndexerService _indexerService;
        /// <summary>
        /// Gives every worker its own DI scope, so the scoped metadata, connector, queue and stream
        /// services are never shared between workers running at the same time.
        /// </summary>
        private readonly IServiceScopeFactory _serviceScopeFactory;
        /// <summary>
        /// Passed as the user to CreateQueryContextAsync when file content is read in GetFileAsync.
        /// </summary>
        public string UserId { get; set; }
        /// <summary>
        /// Every dependency is required, and a null argument throws ArgumentNullException.
        /// </summary>
        public CrawlerServiceWithoutDlq(
            IIndexerService indexerService,
            IMetadataTypeBuilder metadataTypeBuilder,
            ILogger<CrawlerServiceWithoutDlq> logger,
            IServiceScopeFactory serviceScopeFactory,
            ICrawlerDataContext crawlerDataContext,
            CrawlerCfg crawlerCfg
            )
        {
            _indexerService = indexerService ?? throw new ArgumentNullException(nameof(indexerService));
            _metadataTypeBuilder = metadataTypeBuilder ?? throw new ArgumentNullException(nameof(metadataTypeBuilder));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _serviceScopeFactory = serviceScopeFactory ?? throw new ArgumentNullException(nameof(serviceScopeFactory));
            _crawlerSettings = crawlerCfg ?? throw new ArgumentNullException(nameof(crawlerCfg));



            if (crawlerDataContext == null)
            {
                throw new ArgumentNullException(nameof(crawlerDataContext));
            }


        }
        /// <inheritdoc/>
        public async Task IndexAsync(CancellationToken cancellationToken)
        {
            // One task is started per configured worker; with an IndexThreadsCount of 0 no task
            // starts and the wait below returns at once.
            var tasks = new List<Task>();
            for (var i = 0; i < _crawlerSettings.IndexThreadsCount; ++i)
            {
                // Passing the token to Task.Run means a worker that has not started yet is not run
                // at all once cancellation is requested.
                var task = Task.Run(async () =>
                {
                    // The scope and the services resolved from it are disposed when this worker
                    // ends, whether it drained the queues, was cancelled or threw.
                    using var scope = _serviceScopeFactory.CreateScope();
                    var metadataService = scope.ServiceProvider.GetRequiredService<ISourceMetadataService>();
                    var dataConnector = scope.ServiceProvider.GetRequiredService<IDataConnectorService>();
                    var eventQueueService = scope.ServiceProvider.GetRequiredService<IEventQueueService>();
                    var middleWareContextFactory = scope.ServiceProvider.GetRequiredService<IMiddlewareContextFactory>();
                    var handleStreamAccessor = scope.ServiceProvider.GetRequiredService<IHandleStreamAccessor>();

                    // Metadata is loaded once per worker and reused for every batch it handles; a
                    // null result or a null entity list makes the worker exit without reading
                    // either queue.
                    var metadata = await metadataService.GetMetadataAsync(cancellationToken);


                    if (metadata?.Entities != null)
                    {

                        // Each pass handles one batch. Update events are always tried first, so
                        // reindex events are read only in a pass where the update read returns
                        // null; the worker stops when both reads return null.
                        while (true)
                        {
                            // Checked once per batch, so cancellation takes effect between batches
                            // and inside the awaited calls that receive the token.
                            cancellationToken.ThrowIfCancellationRequested();
                            // The is { } pattern only tests for a non-null result; a non-null
                            // batch of up to MaxItemsGetCount items is handed on as returned.
                            if (await eventQueueService.GetBulkFromQueueAsync<UpdateEvent>(false, _crawlerSettings.MaxItemsGetCount,cancellationToken) is { } updateEvents)
                            {
                                await ProcessEventBatch(updateEvents, metadata,
                                    dataConnector, eventQueueService,
                                    middleWareContextFactory,
                                    handleStreamAccessor,
                                    cancellationToken);
                            }
                            else if (await eventQueueService.GetBulkFromQueueAsync<ReindexEvent>(false, _crawlerSettings.MaxItemsGetCount, cancellationToken) is { } reindexEvents)
                            {
                                await ProcessEventBatch(reindexEvents, metadata,
                                    dataConnector, eventQueueService,
                                    middleWareContextFactory,
                                    handleStreamAccessor,
                                    cancellationToken);
                            }
                            else
                            {
                                break;
                            }
                        }

                    }


                }, cancellationToken);

                tasks.Add(task);
            }


            // Blocks the calling thread until all workers finish; it throws when a worker faults
            // or is cancelled, or when the token is cancelled during the wait.
            Task.WaitAll(tasks.ToArray(), cancellationToken);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Indexes one queue batch and then acknowledges all its messages. Each tuple pairs the
        /// parsed event with the raw queue message needed for acknowledgement; the nullable tuples
        /// are unwrapped with .Value, so a null entry throws InvalidOperationException.
        /// </summary>
        private async Task ProcessEventBatch<T>(
            IEnumerable<(T EventItem, object QueueMessage)?> eventsToProcess,
            SourceMetadata metadata,
            IDataConnectorService dataConnector,
            IEventQueueService eventQueueService,
            IMiddlewareContextFactory middlewareContextFactory,
            IHandleStreamAccessor handleStreamAccessor,
            CancellationToken cancellationToken)
            where T : BaseQueueEvent
        {
            // Events are grouped by the metadata entity whose NameInSource equals the event's
            // ContextFieldName. SingleOrDefault throws if two entities share that name, and events
            // matching no entity fall into a null group.
            foreach (var entityBatch in eventsToProcess.GroupBy(e => metadata.Entities.SingleOrDefault(entity => entity.NameInSource == e!.Value.EventItem.ContextFieldName)))
            {
                var itemIds = entityBatch.Select(e => e.Value.EventItem).ToArray();
                var entity = entityBatch.Key;
                // A null group is not indexed, yet its messages are still acknowledged below
                // together with the rest of the batch.
                if (entity == default) continue;
                // Only the first event's Id type is checked. A null Id, or an enum, array,
                // interface or pointer type, stops the batch with NotSupportedException before its
                // messages are acknowledged.
                var typeIdOfEventItem = itemIds.FirstOrDefault()?.Id.GetType();
                if (typeIdOfEventItem == default || typeIdOfEventItem.IsEnum || typeIdOfEventItem.IsArray ||
                    typeIdOfEventItem.IsInterface || typeIdOfEventItem.IsPointer) throw new NotSupportedException();
                var nameInSource = entity.NameInSource;

                // The connector supplies the CLR type of the entity, the builder supplies the
                // generated type whose fields are sent to the index, and the field groups map each
                // index name to those fields.
                var entityType = dataConnector.GetContextType(nameInSource);
                var dynamicType = _metadataTypeBuilder.GetDynamicType(metadata, entity,
                    entityType, null, false);
                var fieldGroups = GetTypefieldGroups(dynamicType, entity);

                // One parameter is shared by the select projection and the key filter so that both
                // lambdas refer to the same entity variable in the query.
                var param = GetExpressionParameter(entityType);
                var select = GetDynamicTypeSelectExpression(metadata, entity, dynamicType, entityType, param, true);
                // The filter is built from the raw event ids; the normalised ids it returns, not
                // the event ids, are later turned into the strings the index uses.
                var (whereIdsExpression, ids) = GetWhereIdExpression(entityType,
                    itemIds.Select(item => item.Id).ToArray(),
                    entity.Properties.Where(e => e.IsPrimaryKey).ToArray(), param);

                var objects = new List<object>();

                
                // Without file properties, rows are projected straight into the generated type by
                // the query. With them, full entities are loaded and copied field by field, since
                // each file's content has to be fetched through a stream for its handle.
                if (!entity.Properties.Any(property =>
                        property.Type == SourceMetadata.PropertyType.File))
                {
                    objects = await dataConnector
                        .GetObjectsQuery(nameInSource, whereIdsExpression, select, param, dynamicType)
                        .ToListAsync(cancellationToken);
                }
                else
                {
                    var entityObjects = await dataConnector
                        .GetObjectsQuery(nameInSource, whereIdsExpression, null, param, dynamicType)
                        .ToArrayAsync(cancellationToken);
                    foreach (var entityObject in entityObjects)
                    {
                        var entityKeyed = entityObject as IKeyedEntity;
                        // A fresh instance of the generated type is filled for each row. Only
                        // Simple and File properties are copied in this path; other property types
                        // keep their field defaults here.
                        var data = Activator.CreateInstance(dynamicType);
                        foreach (var property in entity.Properties)
                        {
                            // The generated field and the CLR entity property are both looked up
                            // by property.Name.
                            var field = dynamicType.GetField(property.Name);
                            if (property.Type == SourceMetadata.PropertyType.Simple)
                            {
                                var propertyName = entityType.GetProperty(property.Name);
                                field.SetValue(data, propertyName.GetValue(entityKeyed));
                            }


                            if (property.Type == SourceMetadata.PropertyType.File)
                            {
                                // The value is read through the IKeyedEntity indexer. Anything
                                // other than a Handle, including null, leaves the field unset, and
                                // a failed download throws IndexerException, which stops the
                                // batch.
                                var file = entityKeyed[property.Name] is not Handle handle
                                    ? null
                                    : await GetFileAsync(middlewareContextFactory, handleStreamAccessor,
                                        handle, cancellationToken);
                                if (file is not null)
                                {
                                    field.SetValue(data, file);
                                }

                            }

                        }
                        objects.Add(data);
                    }

                }
                

                // Ids become index document ids: a string stays as is, a primitive uses ToString
                // and anything else is serialized to JSON, e.g. a composite key {A:1,B:2} gives
                // {"A":1,"B":2}. The choice rests on the first id's type only.
                var idType = ids.FirstOrDefault().GetType();
                var itemIdsSet = ids.Select(e =>
                {
                    if (idType == typeof(string))
                        return (string)e;
                    return idType.IsPrimitive ? e.ToString() : System.Text.Json.JsonSerializer.Serialize(e);
                }).ToList();

                var indexName = entity.GetIndexName();

                // A count mismatch means some requested rows were not returned, or events repeated
                // an id. Every id of the group is then removed from the index, and the rows that
                // were found are added back below; e.g. 3 events and 2 rows delete all 3 ids and
                // re-add 2.
                if (objects.Count != itemIds.Length)
                {
                    
                    try
                    {
                        await _indexerService.DeleteFromIndexAsync(indexName,
                            itemIdsSet
                                .ToArray(),
                            cancellationToken);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e,
                            $"DELETE FROM INDEX EXCEPTION. ENTITY_TYPE: {entityType.FullName}. Ids: {string.Join(", ", itemIdsSet)}");
                        // Rethrowing skips the acknowledgement at the end, so the batch's messages
                        // are left unacknowledged.
                        throw;
                    }
                }

                // Custom values are filled one object at a time before the whole group is sent to
                // the index in a single call.
                if (objects.Count != 0)
                {
                    foreach (var @object in objects)
                    {
                        await SetCustomAsync(metadata, entity, entityType, @object,
                            dataConnector, cancellationToken: cancellationToken);
                    }

                    // An indexing failure is logged with the entity type and rethrown, again
                    // leaving the whole batch unacknowledged.
                    try
                    {
                        await _indexerService.AddToIndexAsync(indexName,
                            fieldGroups,
                            objects.ToArray(), entity, cancellationToken);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, $"{e.Message}\r\n EntityType: {entityType.FullName}.");
                        throw;
                    }

                }
            }

            // Acknowledgement happens once, after every group was indexed, and covers all messages
            // of the batch, including those of skipped groups.
            try
            {
                var ids = eventsToProcess.Select(e => e.Value.QueueMessage);
                // A cancellation noticed here returns without acknowledging, so the batch that was
                // already indexed is not confirmed to the queue.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // The acknowledge call is made with the same event type the batch was read as.
                if (typeof(T) == typeof(ReindexEvent))
                    await eventQueueService.AcknowledgeBulkInQueueAsync<ReindexEvent>(ids.ToArray(), cancellationToken);
                else
                    await eventQueueService.AcknowledgeBulkInQueueAsync<UpdateEvent>(ids.ToArray(), cancellationToken);
            }
            catch (Exception e)
            {
                // Any failure is wrapped in IndexerException, whose message names the last queue
                // message of the batch.
                throw new IndexerException($"При акноуледже батча с последним элементом {eventsToProcess.Last()!.Value.QueueMessage} произошла ошибка", e);
            }
        }

        /// <summary>
        /// Builds, for each index name, the generated-type fields that feed that index, e.g. Title
        /// in [main, titles] and Body in [main] give main → [Title, Body] and titles → [Title].
        /// Only properties with at least one index take part.
        /// </summary>
        private static Dictionary<string, FieldInfo[]> GetTypefieldGroups(Type type, SourceMetadata.Entity entity)
        {
            var fieldGroups = new Dictionary<string, List<FieldInfo>>();
            void Parse(Type parseType, SourceMetadata.Entity parseEntity)
            {
             

                foreach (var parseProperty in parseEntity.Properties)
                {
                    // A null or empty Indexes list skips the property.
                    if ((parseProperty.Indexes?.Any()??false)==false) continue;
                    
                    var parseField = parseType.GetField(parseProperty.GetName);
                    // A field missing from the generated type throws NotSupportedException
                    // carrying the property name plus the type's name, property names and field
                    // names as JSON.
                    if (parseField == null)
                        throw new NotSupportedException(JsonConvert.SerializeObject(new
                        {
                            parseProperty.GetName,
                            Properties=parseType.GetProperties().Select(p=>p.Name).ToArray(),
                            Type = parseType.FullName,
                            Fields = parseType.GetFields().Select(f=>f.Name).ToArray()
                        }));

                    foreach (var index in parseProperty.Indexes)
                    {
                        if (!fieldGroups.TryGetValue(index, out var relatedFields))
                        {
                            relatedFields = new List<FieldInfo>();
                            fieldGroups.Add(index, relatedFields);
                        }


                        // Fields are added in property order, and an index listed twice on the
                        // same property adds its field twice.
                        relatedFields.Add(parseField);
                    }
                }

            }

            Parse(type, entity);

            // The lists are turned into arrays only at the end, once every property has been
            // parsed.
            return fieldGroups.ToDictionary(pg => pg.Key, pg => pg.Value.ToArray());
        }

        /// <summary>
        /// Fills values that plain projection does not provide, for each Boolean property and each
        /// Relation marked Custom. Because &amp;&amp; binds tighter than ||, the filter reads as
        /// Boolean or (Relation and Custom). Boolean properties are filled by the data connector
        /// for the object's own keys; custom relations are followed into related objects
        /// recursively.
        /// </summary>
        private static async Task SetCustomAsync(SourceMetadata metadata, SourceMetadata.Entity entity, Type entityType, object @object, IDataConnectorService dataConnector, IDictionary<string, Dictionary<string, DataFileInfo>> files = null, CancellationToken cancellationToken = default)
        {
            files ??= new Dictionary<string, Dictionary<string, DataFileInfo>>();

            var objectType = @object.GetType();

            foreach (var prop in entity.Properties.Where(p => p.Type == SourceMetadata.PropertyType.Boolean
                                                    || p.Type == SourceMetadata.PropertyType.Relation
                                                    && p.EntityParams.Custom))
            {
                if (prop.Type == SourceMetadata.PropertyType.Boolean)
                {
                    // A Boolean property with GetFieldsInsteadEntity set is rejected with
                    // NotSupportedException.
                    if (prop.EntityParams?.GetFieldsInsteadEntity == true)
                    {
                        throw new NotSupportedException();
                      
                    }
                    dynamic dynamicObj = new ExpandoObject();
                    // Primary key values are read by GetName from the object's property or field
                    // into an ExpandoObject, the shape GetWhereIdExpression takes as it is; e.g.
                    // {Id: 7} becomes the filter x.Id == 7.
                    var keys = entity.Properties.Where(p => p.IsPrimaryKey).Select(p => p.GetName)
                        .ToDictionary(f => f, f => objectType.GetPropertyOrField(f).Item1.GetValue(@object));
                    foreach (var keyValue in keys)
                    {
                        (string key, object id) = keyValue;
                        ((IDictionary<string, object>)dynamicObj!)[key] = id;
                    }


                    var param = GetExpressionParameter(entityType);
                    var whereExpression = GetWhereIdExpression(entityType,
                                        new object[] { dynamicObj!},
                                        entity.Properties.Where(e => e.IsPrimaryKey).ToArray(), param).Item1;
                    
                    // Each Boolean property triggers its own call with the same key filter.
                    await dataConnector.FillCustomAsync(@object, entity.NameInSource,
                        whereExpression,
                        param, cancellationToken);

                    continue;
                }
                
                object[] objects;
                Type childEntityType, singleObjectType;
                // An array value holds related objects reached through recursion, and its items
                // share the element type. A single object uses the declared type of the relation
                // property on the CLR entity, and a missing property throws NotSupportedException.
                if (objectType.IsArray)
                {
                    objects = (object[])@object;
                    childEntityType = entityType.GetArrayElementType();
                    singleObjectType = objectType.GetElementType() ?? throw new NotSupportedException();
                }
                else
                {
                    objects = new[] { @object };
                    childEntityType = entityType.GetProperty(prop.Name)?.PropertyType
                                      ?? throw new NotSupportedException();
                    singleObjectType = objectType;
                }

                // The related entity is found by the relation's EntityParams.Name; Single throws
                // when none or more than one entity has that name.
                var childEntity = metadata.Entities.Single(e => e.Name == prop.EntityParams.Name);

                foreach (var child in objects)
                {
                    // The relation value is read from the field named by GetName on each object; a
                    // missing field throws NotSupportedException.
                    var relationValue = (singleObjectType.GetField(prop.GetName)
                               ?? throw new NotSupportedException())
                        .GetValue(child);
                    // A relation without a value has nothing to fill.
                    if (relationValue is null) continue;

                    // Each call goes down one relation level; recursion stops where the related
                    // entity has no Boolean or custom Relation properties or the values are null.
                    await SetCustomAsync(metadata, childEntity, childEntityType, relationValue, dataConnector, files, cancellationToken);

                }
            }
        }

        /// <summary>
        /// Turns raw ids into a filter over the entity's primary keys and returns it with the
        /// normalised ids. Each id is first brought to an ExpandoObject mapping key name to value.
        /// Each id then becomes an equality test, or an And of tests for composite keys, and the
        /// tests are joined with Or.
        /// </summary>
        private static (BinaryExpression, object[]) GetWhereIdExpression(Type type, object[] ids,
            IReadOnlyCollection<SourceMetadata.Property> keys, ParameterExpression parameter)
        {
            type = type ?? throw new ArgumentNullException(nameof(type));
            ids = ids ?? throw new ArgumentNullException(nameof(ids));

            var manualIds = new List<object>();

            // The shape of ids[0] decides how every id is read, so a mixed array is not handled
            // consistently. An empty array throws on this index access. A plain value (a number,
            // a string, a Guid or such a JSON element) is read as JSON of the key values or, failing
            // that, as the one key's value.
            if (ids[0].GetType().IsPrimitive || ids[0] is string or Guid or System.Text.Json.JsonElement { ValueKind: not System.Text.Json.JsonValueKind.Object })
            {
                foreach (var id in ids)
                {
                    var primitiveStr = id.ToString() ?? "";
                    try
                    {
                        var dynamicId = JsonConvert.DeserializeObject<ExpandoObject>(primitiveStr);
                        manualIds.Add(dynamicId);
                    }
                    catch
                    {
                        // The fallback exists only for single-key entities. The raw string is
                        // converted to the key property's type and stored under the key's name.
                        if (keys.Count != 1) throw;

                        // The key property must exist on the type, otherwise
                        // ArgumentOutOfRangeException is thrown. For example, a Guid id whose text
                        // is not valid JSON ends up here and is converted back to a Guid for the
                        // key.
                        var keyPropertyType = type.GetProperty(keys.First().Name)?.PropertyType;
                        if (keyPropertyType is null) throw new ArgumentOutOfRangeException();
                        dynamic currentETypeId = new ExpandoObject();
                        ((IDictionary<string, object>)currentETypeId)[keys.First().Name] = TypeDescriptor.GetConverter(keyPropertyType).ConvertFromInvariantString(primitiveStr);
                        manualIds.Add(currentETypeId);
                    }
                }
            }
            else if (ids[0] is System.Text.Json.JsonElement)
            {
                // Object-shaped JsonElements are reparsed through their JSON text; ids of any
                // other kind in the same array are skipped.
                foreach (var id in ids)
                {
                    if (id is System.Text.Json.JsonElement element)
                    {
                        var dynamicId = JsonConvert.DeserializeObject<ExpandoObject>(element.ToString());
                        manualIds.Add(dynamicId);
                    }
                }
            }
            else if (ids[0] is Newtonsoft.Json.Linq.JObject)
            {
                // Each JObject member must name a property of the entity type, else
                // ArgumentOutOfRangeException is thrown; its value is converted to that property's
                // type, so a JSON number for a long key becomes a long.
                foreach (var id in ids)
                {
                    var jObject = id as Newtonsoft.Json.Linq.JObject;
                    dynamic eTypeKeys = new ExpandoObject();
                    foreach (var (key, value) in jObject)
                    {
                        var propertyType = type.GetProperty(key)?.PropertyType;
                        if (propertyType == null)
                            throw new ArgumentOutOfRangeException(key);
                        (eTypeKeys as IDictionary<string, object>)[key] = value?.ToObject(propertyType);
                    }

                    manualIds.Add(eTypeKeys);
                }
            }
            else if (ids[0].GetType() is Type idType and not null && idType != typeof(ExpandoObject))
            {


                // Any other object, such as an anonymous key object, is copied into an
                // ExpandoObject from all its public properties and fields; an array id throws
                // NotSupportedException.
                foreach (var id in ids)
                {
                    if (id.GetType().IsArray)
                    {
                        throw new NotSupportedException();
                    }

                    var currentType = id.GetType();
                    dynamic eTypeKeys = new ExpandoObject();
                    foreach (var propertyInfo in currentType.GetProperties())
                    {
                        (eTypeKeys as IDictionary<string, object>)[propertyInfo.Name] = propertyInfo.GetValue(id);

                    }
                    foreach (var fieldInfo in currentType.GetFields())
                    {
                        (eTypeKeys as IDictionary<string, object>)[fieldInfo.Name] = fieldInfo.GetValue(id);

                    }
                    manualIds.Add(eTypeKeys);
                }
            }

            // ExpandoObject ids, as built by SetCustomAsync, are taken as they are; none of the
            // branches above handles them, so they are not added twice.
            if (ids?[0] is ExpandoObject)
            {
                manualIds.AddRange(ids);
            }

            // Every normalised id must carry exactly as many members as the entity has primary
            // keys; extra or missing members throw NotSupportedException.
            if (manualIds.Any(id => ((IDictionary<string, object>)id).Keys.Count != keys.Count))
            {
                throw new NotSupportedException();
            }
            var expressions = new List<Expression>();
            var resultIds = new List<object>();
            switch (keys.Count)
            {
                // An entity without a primary key cannot be filtered, so it throws.
                case 0: throw new NotSupportedException();
                case 1:
                    // For one key, the value is converted to the key property's type inside the
                    // constant, while the raw value is returned, so the caller gets plain ids such
                    // as 5 rather than objects.
                    foreach (var manualId in manualIds)
                    {
                        var propName = keys.Single().Name;
                        var prop = type.GetProperty(propName) ?? throw new ArgumentNullException($"{type.Name}.{propName}");
                        // The member is looked up by the key's exact Name; an id whose member name
                        // differs, even only in case, throws KeyNotFoundException.
                        var idObj = ((IDictionary<string, object>)manualId)[propName];
                        var expr = Expression.Equal(Expression.Property(parameter, prop), idObj.GetConvertedConstant(prop.PropertyType));
                        expressions.Add(expr);
                        resultIds.Add(idObj);
                    }
                    break;
                default:
                    {
                        if (manualIds.Any(id => id.GetType().IsPrimitive))
                        {
                            throw new NotSupportedException();
                        }
                        foreach (object id in manualIds)
                        {
                            // For composite keys, the equalities are chained with Expression.And
                            // in key order and the whole ExpandoObject is returned as the id; e.g.
                            // keys A, B and ids {A:1,B:2}, {A:3,B:4} give (x.A == 1 And x.B == 2)
                            // Or (x.A == 3 And x.B == 4).
                            var expression = keys
                                 .Select(k =>
                                 {
                                     var kName = k.Name;
                                     var kValue = ((IDictionary<string, object>)id)[kName];
                                     return Expression.Equal(
                                         Expression.Property(parameter,
                                             type.GetProperty(kName) ?? throw new ArgumentNullException($"{type.Name}.{kName}")),
                                         kValue.GetConstant()
                                     );
                                 }).Aggregate((BinaryExpression)null, (current, equalExpression) =>
                                     current == null ? equalExpression : Expression.And(current, equalExpression));

                            expressions.Add(expression);
                            resultIds.Add(id);
                        }
                        break;
                    }
            }


            return ((BinaryExpression)expressions.Or(), resultIds.ToArray());
        }

        /// <summary>
        /// Reads the file behind a handle as base64 text. A query context for UserId and the
        /// handle's main interface is created, and SetVerifyRights(false) is applied before the
        /// stream is requested. A null stream, a cancelled token or any other failure is rethrown
        /// as IndexerException.
        /// </summary>
        private async Task<DataFileInfo> GetFileAsync(IMiddlewareContextFactory middlewareContextFactory, IHandleStreamAccessor handleStreamAccessor, Handle handle, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var middlewareContext = await middlewareContextFactory.CreateQueryContextAsync(UserId, handle.Entity.GetMainInterface(), cancellationToken: cancellationToken);
            middlewareContext!.SetVerifyRights(false);
            try
            {
                await using var fileStream = await handleStreamAccessor.GetStreamAsync(handle, middlewareContext);
                if (fileStream == null)
                {
                    throw new InvalidOperationException($"Не удалось получить стрим файла " +
                                                        $"{handle.Entity.GetMainInterface().Name} " +
                                                        $"с идентификатором [{string.Join(',', (object[])handle.Entity.KeyValues)}].");
                }

                await using var memoryStream = new MemoryStream();

                // The inner using closes the base64 stream before the memory stream is rewound and
                // read; only the memory stream stays open.
                await using (var base64Stream = new ConvertToBase64(memoryStream))
                {
                    await fileStream.CopyToAsync(base64Stream, cancellationToken);
                }
                memoryStream.Position = 0;
                // leaveOpen keeps the reader from closing the memory stream, which its own using
                // disposes when the method returns.
                using var reader = new StreamReader(memoryStream, leaveOpen: true);
                var content = await reader.ReadToEndAsync();
                // The whole file is held in memory as base64 text, about four thirds of its size,
                // and only that content is set on the result.
                return new DataFileInfo
                {
                    ContentBase64 = content,
                };
            }
            catch (Exception e)
            {
                throw new IndexerException($"При получении файла {handle.Entity.GetMainInterface().Name} произошла ошибка.", e);
            }
        }
    }
}
