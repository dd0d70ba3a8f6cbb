/*
 * Declares what callers can do with a delegator's entities and with the data access beneath it.
 * IEntityDelegator covers model metadata, creating and storing entities, queries and aggregates,
 * bulk updates, attribute lookups, transactions, change registration and native SQL.
 * IBaseDataAccess repeats only the transaction and native calls. Most data operations come in
 * pairs: one that runs alone and one that takes the int id returned by BeginTransaction. The tests
 * begin a transaction, pass its id to several calls, and then Commit it. CRUD events and
 * TransactionEventArgs report the same id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using TalroLia.Util.Types;

namespace TalroLia.Entity.Types
{
    /// <summary>
    /// A named delegator: the models of one schema (Alias) of a group's data source, and every
    /// operation on their entities. The overloads that take a transactionId run inside the
    /// transaction that BeginTransaction gave.
    /// </summary>
    public interface IEntityDelegator
    {
        string Name { get; }
        string Alias { get; }
        string Group { get; }
        /// <summary>
        /// When false, an attribute row keeps the model's Attr key fields; the Shop tests count
        /// ProductAttr rows by product code.
        /// </summary>
        bool UseId { get; set; }
        /// <summary>
        /// Each Field.Type of the models names a FieldType in this model.
        /// </summary>
        FieldTypeModel FieldTypeModel { get; }
        ICollection<string> ModelsNames { get; }
        NameKeyedCollection<EntityModel> EntityModels { get; set; }

        /// <summary>
        /// Subscribers get the stored entities with their transaction id, so they can wait for that
        /// transaction's TransactionEventArgs before trusting the change.
        /// </summary>
        event EventHandler<CRUDEventArgs> CRUD;

        bool ShouldUseOnConflict(string modelName);
        DateTime GetModelStamp(string modelName);
        /// <summary>
        /// Maps each field name of the model to its FieldType, whose NetType tells which .NET type
        /// its values convert to.
        /// </summary>
        EntityFieldInfo GetFieldsWithType(string modelName);
        bool LoadEntityData(EntityDataCollection datas);
        int LoadValidEntityData(EntityDataCollection datas);

        IEntity MakeEntityValue(string model, Dictionary<string, object> fields);
        IEntity MakeEntityValue(string model);
        IEntity MakeEntityValue(EntityModel model, Dictionary<string, object> fields);
        /// <summary>
        /// Returns the created entity; the tests read its EntityID right away, even for Product and
        /// Shape, which were given no id.
        /// </summary>
        IEntity Create(string model, Dictionary<string, object> fields);
        IEntity Create(string model, Dictionary<string, object> fields, int transactionId);
        Collection<IEntity> Create(Collection<string> modelNames, Collection<Dictionary<string, object>> fields);
        Collection<IEntity> Create(Collection<string> modelNames, Collection<Dictionary<string, object>> fields, int transactionId);
        /// <summary>
        /// Returns void rather than a task, so the caller has no created entity to read and no
        /// completion or failure to observe; use Create for those.
        /// </summary>
        void CreateAsync(string model, Dictionary<string, object> fields);
        void CreateAsync(string model, Dictionary<string, object> fields, int transactionId);
        void CreateAsync(Collection<string> modelNames, Collection<Dictionary<string, object>> fields);
        void CreateAsync(Collection<string> modelNames, Collection<Dictionary<string, object>> fields, int transactionId);

        void Store(IEntity entity);
        void Store(IEntity entity, int transactionId);
        void StoreAll(EntityCollection entities);
        void StoreAll(EntityCollection entities, int transactionId);
        IEntity Reload(string modelName, Guid id);
        IEntity Reload(string modelName, Guid id, int transactionId);
        IEntity FindById(string modelName, Guid id);
        IEntity FindById(string modelName, Guid id, int transactionId);
        void Remove(string modelName, Guid entityId);
        void Remove(string modelName, Guid entityId, int transactionId);
        void RemoveAll(EntityCollection entities);
        void RemoveAll(EntityCollection entities, int transactionId);

        /// <summary>
        /// Queries on a view reach member fields through the member's alias, as AttrTests does with
        /// "m." before the identifier key and "type.orderIndex".
        /// </summary>
        EntityCollection FindValues(EntityQuery query);
        EntityCollection FindValues(EntityQuery query, int transactionId);
        EntityCollection FindValues(string model);
        EntityCollection FindValues(string model, int transactionId);
        FieldCollection FindFields(EntityQuery query, string[] fields);
        FieldCollection FindFields(EntityQuery query, string[] fields, int transactionId);
        IEntity SingleOrDefault(EntityQuery query);
        IEntity SingleOrDefault(EntityQuery query, int transactionId);
        object SingleOrDefault(EntityQuery query, string field);
        object SingleOrDefault(EntityQuery query, string field, int transactionId);
        int Count(EntityQuery query);
        int Count(EntityQuery query, int transactionId);
        int Count(EntityQuery query, string field);
        int Count(EntityQuery query, string field, int transactionId);
        object Max(EntityQuery query, string field);
        object Max(EntityQuery query, string field, int transactionId);
        object Min(EntityQuery query, string field);
        object Min(EntityQuery query, string field, int transactionId);
        object Sum(EntityQuery query, string field);
        object Sum(EntityQuery query, string field, int transactionId);
        /// <summary>
        /// Count without a field counts rows; the other SimpleFunctionTypes need a Field.
        /// </summary>
        Collection<object[]> Function(EntityQuery query, string[] fields, SimpleFunction sFuntion);
        Collection<object[]> Function(EntityQuery query, string[] fields, SimpleFunction sFuntion, int transactionId);
        Collection<object[]> Function(EntityQuery query, string[] fields, Collection<SimpleFunction> sFuntions);
        Collection<object[]> Function(EntityQuery query, string[] fields, Collection<SimpleFunction> sFuntions, int transactionId);
        /// <summary>
        /// A Query adds to its EntityQuery the selected fields and functions of each linked query,
        /// an order, Limit, Offset and Distinct; rows come back as object arrays.
        /// </summary>
        Collection<object[]> ExecuteQuery(Query query);
        Collection<object[]> ExecuteQuery(Query query, int transactionId);
        Collection<object[]> ExecuteQuery(EntityQuery query);
        Collection<object[]> ExecuteQuery(EntityQuery query, int transactionId);

        /// <summary>
        /// Each UpdateFunction increments, decrements or sets its Field by Value, or sets it to the
        /// current time, on every row the query matches.
        /// </summary>
        void Update(EntityQuery query, UpdateFunction upFunction);
        void Update(EntityQuery query, UpdateFunction upFunction, int transactionId);
        void Update(EntityQuery query, Collection<UpdateFunction> upFunctions);
        void Update(EntityQuery query, Collection<UpdateFunction> upFunctions, int transactionId);
        void UpdateFields(EntityQuery query, IList<string> fields, IList values);
        void UpdateFields(EntityQuery query, IList<string> fields, IList values, int transactionId);
        void Remove(EntityQuery query);
        void Remove(EntityQuery query, int transactionId);

        IDictionary<Guid, string> FindAttrValue(IEnumerable<Guid> relatings, string modelName, string attrName);
        IDictionary<Guid, string> FindAttrValue(IEnumerable<Guid> relatings, string modelName, string attrName, int transactionId);
        /// <summary>
        /// The tests expect "" for a declared attribute that has no value, and "" again once a
        /// blank update has removed it.
        /// </summary>
        string FindAttrValue(Guid relating, string modelName, string attrName);
        string FindAttrValue(Guid relating, string modelName, string attrName, int transactionId);
        /// <summary>
        /// The tests expect null when the query matches no entity.
        /// </summary>
        string FindAttrSingleValue(EntityQuery query, string attrName);
        string FindAttrSingleValue(EntityQuery query, string attrName, int transactionId);
        /// <summary>
        /// The tests expect an empty collection with Id Guid.Empty, not null, when nothing matches.
        /// </summary>
        EntityAttrCollection FindAttrs(EntityQuery query);
        EntityAttrCollection FindAttrs(EntityQuery query, int transId);
        /// <summary>
        /// Results come in an IdKeyedCollection, which skips null items, so indexing by an id whose
        /// lookup found nothing throws KeyNotFoundException; check Contains first.
        /// </summary>
        IdKeyedCollection<EntityAttrCollection> FindAttrs(IEnumerable<Guid> relatings, string modelName);
        IdKeyedCollection<EntityAttrCollection> FindAttrs(IEnumerable<Guid> relatings, string modelName, int transactionId);
        /// <summary>
        /// The tests expect null for an unknown entity, and otherwise every declared name,
        /// including unset ones with an empty value, ordered by orderIndex.
        /// </summary>
        EntityAttrCollection FindAttrs(string modelName, Guid entityId);
        EntityAttrCollection FindAttrs(string modelName, Guid entityId, int transactionId);
        /// <summary>
        /// Setting a value twice leaves one row with the later value; a blank value such as " "
        /// deletes the row.
        /// </summary>
        void UpdateAttrValue(Guid relating, string modelName, string attrName, string value);
        void UpdateAttrValue(Guid relating, string modelName, string attrName, string value, int transId);

        /// <summary>
        /// The tests change an attribute under ReadCommitted and find the change invisible to calls
        /// without the id until Commit.
        /// </summary>
        int BeginTransaction(IsolationLevel level);
        /// <summary>
        /// True when the transaction was committed, the same outcome that
        /// TransactionEventArgs.Result reports.
        /// </summary>
        bool Commit(int transactionId);
        void Rollback(int transactionId);
        bool ExistsTransaction(int transactionId);
        DateTimeOffset LastActivity(int transId);
        void RegisterListener(int transId, EventHandler<TransactionEventArgs> handler);
        void RegisterListener(EventHandler<TransactionEventArgs> handler);

        DateTime Register();
        DateTime Register(IDelegatorCallback call);

        void Maintenance();
        void ExecuteNative(string sql);
        string Version();
        string[] GetConstraint(string contraint);
        /// <summary>
        /// parameters and values are parallel arrays; transactionId defaults to -1, the value
        /// CRUDEventArgs uses for work outside a transaction.
        /// </summary>
        DataTable ExecuteProcedure(string procedure, string[] parameters, object[] values, bool ignoreResult = false, int transactionId = -1);
        DataTable GetTable(string table, string[] parameters, object[] values);
    }

    /// <summary>
    /// The transaction and native calls of a data access.
    /// </summary>
    public interface IBaseDataAccess
    {
        /// <summary>
        /// Each member has the same signature as its IEntityDelegator namesake, so a delegator can
        /// forward these calls to its data access unchanged.
        /// </summary>
        int BeginTransaction(IsolationLevel level);
        bool Commit(int transactionId);
        void Rollback(int transactionId);
        bool ExistsTransaction(int transactionId);
        void ExecuteNative(string sql);
        string Version();
        string[] GetConstraint(string constraint);
        DataTable ExecuteProcedure(string procedure, string[] parameters, object[] values, bool ignoreResult = false, int transactionId = -1);
        DataTable GetTable(string table, string[] parameters, object[] values);
    }
}
