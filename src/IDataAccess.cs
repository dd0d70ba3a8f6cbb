/*
 * Declares what a data-access backend must provide: data-source checking, creation, destruction
 * and maintenance; field-type models; check lists; record reads, writes and aggregates; and
 * transaction tracking. Every operation in the record and shorthand regions comes as a pair, where
 * the second overload adds an int transactionId.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TalroLia.Entity.Types;
using TalroLia.Util.Types;

namespace TalroLia.Entity.Api
{
  public enum SPTypes
  {
    SelectAttr,
    Update
  }

  public interface IDataAccess : IBaseDataAccess
  {
    /// <summary>
    /// Returns a Guid rather than a success flag; async defaults to true when the caller omits it.
    /// </summary>
    Guid CheckDataSource(IEntityDelegator del, bool remove, bool async = true);

    bool CreateDataSource();

    void DestroyDataSource(IEntityDelegator del);

    string Name { get; }

    string DataSourceString { get; set; }

    /// <summary>
    /// 设置字段类型解析模型
    /// </summary>
    FieldTypeModel TypeModel { set; }

    /// <summary>
    /// 获取默认的字段类型解析模型
    /// </summary>
    FieldTypeModel GetDefaultTypeModel();

    void Maintenance(IEntityDelegator del);

    #region 实体计划操作

    /// <summary>
    /// These lists are read-only properties here, while the group configuration holds PreCheck and
    /// PostCheck as lists and IgnoreOnCheck as a single string.
    /// </summary>
    IList<String> PreCheck { get; }

    IList<String> PostCheck { get; }

    IList<String> IgnoreOnCheck { get; }

    #endregion

    #region 实体记录操作

    /// <summary>
    /// RemoveAll accepts any ICollection, but StoreAll requires an IList.
    /// </summary>
    void RemoveAll(IEntityDelegator delegator, ICollection<IEntity> entities);

    void RemoveAll(IEntityDelegator delegator, ICollection<IEntity> entities, int transactionId);

    void StoreAll(IEntityDelegator delegator, IList<IEntity> entities);

    void StoreAll(IEntityDelegator delegator, IList<IEntity> entities, int transactionId);

    EntityCollection FindValues(IEntityDelegator del, EntityQuery query);

    EntityCollection FindValues(IEntityDelegator del, EntityQuery query, int transactionId);

    List<object[]> FindFields(IEntityDelegator del, EntityQuery query, string[] fields);

    List<object[]> FindFields(IEntityDelegator del, EntityQuery query, string[] fields, int transactionId);

    /// <summary>
    /// The result is keyed by Guid, so each related id appears at most once and maps to one string.
    /// </summary>
    IDictionary<Guid, string> FindAttrValue(IEntityDelegator del, IEnumerable<Guid> relatings, string modelName, string attrName);

    IDictionary<Guid, string> FindAttrValue(IEntityDelegator del, IEnumerable<Guid> relatings, string modelName, string attrName, int transactionId);

    IdKeyedCollection<EntityAttrCollection> FindAttrs(IEntityDelegator del, IEnumerable<Guid> relatings, string modelName);

    IdKeyedCollection<EntityAttrCollection> FindAttrs(IEntityDelegator del, IEnumerable<Guid> relatings, string modelName, int transactionId);

    /// <summary>
    /// values is an untyped IList, so element types are not checked at compile time.
    /// </summary>
    void UpdateFields(IEntityDelegator del, EntityQuery query, IList<string> fields, IList values);

    void UpdateFields(IEntityDelegator del, EntityQuery query, IList<string> fields, IList values, int transactionId);

    void Update(IEntityDelegator del, EntityQuery query, Collection<UpdateFunction> upFunctions);

    void Update(IEntityDelegator del, EntityQuery query, Collection<UpdateFunction> upFunctions, int transactionId);

    void Remove(IEntityDelegator del, EntityQuery query);

    void Remove(IEntityDelegator del, EntityQuery query, int transactionId);

    /// <summary>
    /// Count returns int, while Max, Min and Sum return object, so callers must cast to the field's
    /// type.
    /// </summary>
    int Count(IEntityDelegator del, EntityQuery query, string field);

    int Count(IEntityDelegator del, EntityQuery query, string field, int transactionId);

    object Max(IEntityDelegator del, EntityQuery query, string field);

    object Max(IEntityDelegator del, EntityQuery query, string field, int transactionId);

    object Min(IEntityDelegator del, EntityQuery query, string field);

    object Min(IEntityDelegator del, EntityQuery query, string field, int transactionId);

    object Sum(IEntityDelegator del, EntityQuery query, string field);

    object Sum(IEntityDelegator del, EntityQuery query, string field, int transactionId);

    Collection<object[]> Function(IEntityDelegator del, EntityQuery query, string[] fields, Collection<SimpleFunction> sFuntions);

    Collection<object[]> Function(IEntityDelegator del, EntityQuery query, string[] fields, Collection<SimpleFunction> sFuntions, int transactionId);

    /// <summary>
    /// Takes a general Query rather than an EntityQuery and returns raw rows as object arrays.
    /// </summary>
    Collection<object[]> ExecuteQuery(IEntityDelegator del, Query query);

    Collection<object[]> ExecuteQuery(IEntityDelegator del, Query query, int transactionId);

    #endregion

    #region 操作简写

    void Store(IEntityDelegator delegator, IEntity entity);

    void Store(IEntityDelegator delegator, IEntity entity, int transactionId);

    void Remove(IEntityDelegator del, string modelName, Guid entityId);

    void Remove(IEntityDelegator del, string modelName, Guid entityId, int transactionId);

    IEntity Reload(IEntityDelegator del, EntityModel model, string identifier, Guid entityId);

    IEntity Reload(IEntityDelegator del, EntityModel model, string identifier, Guid entityId, int transactionId);

    #endregion

    /// <summary>
    /// Looks up one transaction by its int id, the same kind of id that the transactionId overloads
    /// take.
    /// </summary>
    DateTimeOffset LastActivity(int transId);

    List<Tuple<int, DateTimeOffset, string>> GetTransactions();
  }
}
