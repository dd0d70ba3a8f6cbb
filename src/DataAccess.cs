/*
 * Turns entities and entity queries into ADO.NET commands and runs them. The SQL text comes from
 * the SqlBuilder in builder, and subclasses supply the connection, command and transaction
 * factories and turn readers into results. Most public operations come in pairs: one opens its own
 * connection from PrepareConnection, and the other takes an int id from BeginTransaction and finds
 * the registered transaction through GetTransaction, which also stamps its activity and adds to
 * its history. In the id-based forms a failure is logged in most cases and then rethrown after
 * Rollback, which unregisters the id, so later calls with that id find nothing and do nothing or
 * return empty or default results. Commit and Rollback both drop the id and close the
 * transaction's connection, and the static ShowSql switch makes LogQuery write every command with
 * its parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TalroLia.Entity.Types;
using TalroLia.Util.Logger;
using TalroLia.Util.Types;
using Microsoft.Extensions.DependencyInjection;

namespace TalroLia.Entity.Api
{
    /// <summary>
    /// The state shared across calls is the transactions registry and the transIds counter. Every
    /// member that reads or changes the registry locks on the dictionary itself, and Commit and
    /// Rollback hold that lock for the whole commit or rollback, so other id lookups wait until it
    /// finishes.
    /// </summary>
    public abstract class DataAccess : IDataAccess, IBaseDataAccess
    {
        /// <summary>
        /// Next transaction id. It starts at 0 and is only incremented under the registry lock in
        /// BeginTransaction, so ids run 0, 1, 2 and one instance does not hand out the same id
        /// twice. Negative ids, such as the -1 default of ExecuteProcedure, never match a
        /// registered entry.
        /// </summary>
        private int transIds;
        /// <summary>
        /// Optional. Every use goes through ?., so with a null logger both error logging and query
        /// logging are silently dropped.
        /// </summary>
        protected readonly IEntityLogger logger;
        /// <summary>
        /// Not assigned in this class. The SQL-building methods below dereference it, so a subclass
        /// has to set it before any command is built.
        /// </summary>
        protected SqlBuilder builder;

        /// <summary>
        /// Registry of open transactions keyed by id. Entries are added by BeginTransaction and
        /// removed only by Commit and Rollback, and the dictionary is also the lock object for
        /// every access to it.
        /// </summary>
        protected readonly Dictionary<int, TransInfo> transactions;

        /// <summary>
        /// Passing no logger is allowed. The three check lists start empty, and because their
        /// setters are private they keep the instances created here, so callers fill them in place.
        /// </summary>
        protected DataAccess(IEntityLogger logger = null)
        {
            this.logger = logger;
            transactions = new Dictionary<int, TransInfo>();
            PreCheck = new List<string>();
            PostCheck = new List<string>();
            IgnoreOnCheck = new List<string>();
        }

        public virtual string DataSourceString { get; set; }

        public IList<string> PreCheck { get; private set; }

        public IList<string> PostCheck { get; private set; }

        public IList<string> IgnoreOnCheck { get; private set; }

        public abstract Guid CheckDataSource(IEntityDelegator del, bool addMissing, bool async = true);

        public abstract bool CreateDataSource();

        public abstract void DestroyDataSource(IEntityDelegator del);

        public abstract string Name { get; }

        public abstract void Maintenance(IEntityDelegator del);

        public abstract FieldTypeModel TypeModel { set; }

        public abstract FieldTypeModel GetDefaultTypeModel();

        /// <summary>
        /// The transactionId default of -1 never names a registered transaction, because
        /// BeginTransaction hands out ids from 0 upward.
        /// </summary>
        public abstract DataTable ExecuteProcedure(string procedure, string[] parameters, object[] values,
            bool ignoreResult = false, int transactionId = -1);

        public abstract DataTable GetTable(string table, string[] parameters, object[] values);

        #region IDataAccess Members

        /// <summary>
        /// Stores one entity on a fresh connection with no transaction: OnStore receives null for
        /// trans, so its command runs on its own. The exception is logged with the model name and
        /// rethrown, finally closes the connection, and the using block then disposes it.
        /// </summary>
        public virtual void Store(IEntityDelegator delegator, IEntity entity)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    OnStore(delegator, entity, connection, null);
                }
                catch (Exception ex)
                {
                    logger?.Error($"ModelName::{entity.ModelName}", ex,
                        delegator.Name);
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Runs OnStore inside the registered transaction, and an unknown id makes the call a
        /// silent no-op. On any failure the whole transaction is rolled back and unregistered,
        /// which also undoes earlier work done under the same id, and the exception is rethrown.
        /// </summary>
        public virtual void Store(IEntityDelegator delegator, IEntity entity, int transactionId)
        {
            try
            {
                // The scope text, for example "Store: Order" for a model named Order, is appended
                // to the transaction's Executed history, which GetTransactions reports.
                if (GetTransaction(delegator, transactionId, out var trans, "Store: " + entity.ModelName))
                {
                    OnStore(delegator, entity, trans.Connection, trans);
                }
            }
            catch (Exception ex)
            {
                logger?.Error($"ModelName::{entity.ModelName} TransactionId::{transactionId}", ex,
                    delegator?.Name);
                Rollback(transactionId);
                throw;
            }
        }

        /// <summary>
        /// Deletes one row by entity id on its own connection without a transaction. PrepareRemove
        /// builds the statement and its "id" parameter, and the connection is attached only after
        /// the command is built.
        /// </summary>
        public virtual void Remove(IEntityDelegator del, string modelName, Guid entityId)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var cmd = PrepareRemove(del, modelName, entityId);
                    cmd.Connection = connection;
                    LogQuery(cmd);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    logger?.Error($"ModelName::{modelName} Id::{entityId}", ex, del?.Name);
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Same delete as the overload above, but the command takes both the connection and the
        /// transaction from the registered entry. Providers such as SqlClient refuse to run a
        /// command on a connection with a pending local transaction unless the command is enlisted
        /// in it.
        /// </summary>
        public virtual void Remove(IEntityDelegator del, string modelName, Guid entityId, int transactionId)
        {
            try
            {
                if (GetTransaction(del, transactionId, out var trans, $"Remove: {modelName} {entityId}"))
                {
                    var cmd = PrepareRemove(del, modelName, entityId);
                    cmd.Connection = trans.Connection;
                    cmd.Transaction = trans;
                    LogQuery(cmd);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                logger?.Error($"ModelName::{modelName} Id::{entityId} TransactionId::{transactionId}", ex, del?.Name);
                Rollback(transactionId);
                throw;
            }
        }

        /// <summary>
        /// A null identifier returns null before any connection is opened. Otherwise the subclass's
        /// Reload runs with a null transaction. There is no finally block here, so the connection
        /// is closed when the using block disposes it.
        /// </summary>
        public virtual IEntity Reload(IEntityDelegator del, EntityModel model, string identifier, Guid entityId)
        {
            if (identifier == null)
                return null;
            using (var connection = PrepareConnection())
            {
                try
                {
                    return Reload(del, model, identifier, entityId, connection, null);
                }
                catch (Exception ex)
                {
                    logger?.Error($"ModelName::{model} Identifier::{identifier} Id::{entityId}", ex,
                        del?.Name);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null both for a null identifier and for an unknown transaction id. A failure
        /// rolls back and unregisters the transaction before the exception is rethrown.
        /// </summary>
        public virtual IEntity Reload(IEntityDelegator del, EntityModel model, string identifier, Guid entityId,
            int transactionId)
        {
            if (identifier == null)
                return null;
            try
            {
                if (GetTransaction(del, transactionId, out var trans, $"Reload: {model.Name} {entityId}"))
                {
                    return Reload(del, model, identifier, entityId, trans.Connection, trans);
                }
            }
            catch (Exception ex)
            {
                logger?.Error(
                    $"ModelName ::{model} Identifier::{identifier} Id::{entityId} TransactionId::{transactionId}",
                    ex, del.Name);
                Rollback(transactionId);
                throw;
            }

            return null;
        }

        /// <summary>
        /// Removes every entity whose IsCreated is set in one ReadCommitted transaction on its own
        /// connection, and skips entities that were never created. Each element must be an
        /// EntityValue: Cast throws at the first element that is not, and the catch then rolls back
        /// the removals already made.
        /// </summary>
        public virtual void RemoveAll(IEntityDelegator delegator, ICollection<IEntity> entities)
        {
            using (var connection = PrepareConnection())
            {
                var trans = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    // Cast and Where are lazy, so the filter runs as the loop advances, inside the
                    // try, and its failures reach the rollback.
                    foreach (var entity in entities.Cast<EntityValue>().Where(entity => entity.IsCreated))
                    {
                        // The model is looked up for each entity by its own ModelName, so one call
                        // can remove entities of several models. A view model is taken apart by
                        // OnRemove.
                        OnRemove(delegator, delegator.EntityModels[entity.ModelName], entity, connection, trans);
                    }

                    // The commit is reached only after every removal succeeded. Any exception
                    // before it goes to the rollback below.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    logger?.Error(ex, delegator?.Name);
                    trans.Rollback();
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// The empty check comes first because Aggregate without a seed throws on an empty
        /// sequence, and the history text below uses it.
        /// </summary>
        public virtual void RemoveAll(IEntityDelegator delegator, ICollection<IEntity> entities, int transactionId)
        {
            if (entities.Count == 0)
                return;
            try
            {
                // The distinct model names joined for the history text. For example, entities of
                // models Order, Item and Order give "Order, Item".
                var models =
                    entities.Select(m => m.ModelName).Distinct().Aggregate((a, b) => a + ", " + b);
                if (GetTransaction(delegator, transactionId, out var trans, "RemoveAll: " + models))
                {
                    foreach (var entity in entities.Cast<EntityValue>().Where(entity => entity.IsCreated))
                    {
                        OnRemove(delegator, delegator.EntityModels[entity.ModelName], entity, trans.Connection, trans);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Error($"TransactionId::{transactionId}", ex, delegator?.Name);
                Rollback(transactionId);
                throw;
            }
        }

        /// <summary>
        /// Same shape as RemoveAll, but writes through OnStore, which deletes an attribute entity
        /// with a blank attrValue instead of storing it. An empty list returns before any
        /// connection is opened.
        /// </summary>
        public virtual void StoreAll(IEntityDelegator delegator, IList<IEntity> entities)
        {
            if (entities.Count == 0)
                return;
            using (var connection = PrepareConnection())
            {
                // One ReadCommitted transaction covers all the writes, so either every dirty
                // entity is stored or none is.
                var trans = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    // Only dirty entities are written.
                    foreach (var entity in entities.Cast<EntityValue>().Where(entity => entity.IsDirty))
                    {
                        OnStore(delegator, entity, connection, trans);
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    logger?.Error(ex, delegator?.Name);
                    trans.Rollback();
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Transactional StoreAll. The empty check also keeps the seedless Aggregate below from
        /// throwing. Entities that are not dirty are skipped, and an unknown id writes nothing.
        /// </summary>
        public virtual void StoreAll(IEntityDelegator delegator, IList<IEntity> entities, int transactionId)
        {
            if (entities.Count == 0)
                return;
            try
            {
                var models =
                    entities.Select(m => m.ModelName).Distinct().Aggregate((a, b) => a + ", " + b);
                if (GetTransaction(delegator, transactionId, out var trans, "StoreAll: " + models))
                {
                    foreach (var entity in entities.Cast<EntityValue>().Where(entity => entity.IsDirty))
                    {
                        OnStore(delegator, entity, trans.Connection, trans);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Error($"TransactionId::{transactionId}", ex, delegator.Name);
                Rollback(transactionId);
                throw;
            }
        }

        /// <summary>
        /// Reads inside a transaction that uses the provider's default isolation level.
        /// OnFindValues is called outside the try, so a query failure is not logged here: it
        /// propagates, and the using block disposes the uncommitted transaction.
        /// </summary>
        public virtual EntityCollection FindValues(IEntityDelegator del, EntityQuery query)
        {
            using (var connection = PrepareConnection())
            {
                using (var trans = connection.BeginTransaction())
                {
                    var entities = OnFindValues(del, query, connection, trans);

                    try
                    {
                        // Only a failing commit reaches this catch. After a successful commit the
                        // entities already read are returned.
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                        trans.Rollback();
                        throw;
                    }

                    return entities;
                }
            }
        }

        /// <summary>
        /// An unknown id returns an empty EntityCollection for the query's model rather than null.
        /// </summary>
        public virtual EntityCollection FindValues(IEntityDelegator del, EntityQuery query, int transactionId)
        {
            try
            {
                // The query's ToString result becomes the history text.
                if (GetTransaction(del, transactionId, out var trans, $"FindValues: {query}"))
                {
                    return OnFindValues(del, query, trans.Connection, trans);
                }
            }
            catch (Exception ex)
            {
                logger?.Error($"ModelName::{query.Model} TransactionId::{transactionId}", ex,
                    del?.Name);
                Rollback(transactionId);
                throw;
            }

            return new EntityCollection(query.Model);
        }

        /// <summary>
        /// Builds the field query, attaches the connection and hands the executed reader to the
        /// subclass's FieldsFromReader, which produces the rows. The connection is closed in
        /// finally after the result has been built.
        /// </summary>
        public virtual List<object[]> FindFields(IEntityDelegator del, EntityQuery query, string[] fields)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var cmd = PrepareFindFields(del, query, fields);
                    cmd.Connection = connection;

                    LogQuery(cmd);
                    return FieldsFromReader(del, query, cmd.ExecuteReader(), fields);
                }
                catch (Exception ex)
                {
                    logger?.Error("ModelName::" + query.Model, ex, del?.Name);

                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Transactional FindFields. A null fields array shows as an empty part of the history
        /// text, since null interpolates as nothing, and an unknown id returns an empty list.
        /// </summary>
        public virtual List<object[]> FindFields(IEntityDelegator del, EntityQuery query, string[] fields,
            int transactionId)
        {
            try
            {
                if (GetTransaction(del, transactionId, out var trans,
                        $"FindFields: {query} {(fields != null ? string.Join(", ", fields) : null)}"))
                {
                    var cmd = PrepareFindFields(del, query, fields);
                    cmd.Connection = trans.Connection;
                    cmd.Transaction = trans;
                    LogQuery(cmd);
                    return FieldsFromReader(del, query, cmd.ExecuteReader(), fields);
                }
            }
            catch (Exception ex)
            {
                logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                Rollback(transactionId);
                throw;
            }

            return new List<object[]>();
        }

        /// <summary>
        /// Looks up one attribute value for each id in relatings, all inside one ReadCommitted
        /// transaction on a fresh connection, and commits before returning the dictionary.
        /// </summary>
        public virtual IDictionary<Guid, string> FindAttrValue(IEntityDelegator del, IEnumerable<Guid> relatings,
            string modelName, string attrName)
        {
            using (var connection = PrepareConnection())
            {
                using (var trans = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        var res = GetAttrValue(connection, trans, del, relatings, modelName, attrName);

                        trans.Commit();
                        return res;
                    }
                    catch (Exception ex)
                    {
                        logger?.Error("ModelName::" + modelName + " AttrName::" + attrName, ex, del?.Name);
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// An unknown id returns an empty dictionary without enumerating relatings.
        /// </summary>
        public virtual IDictionary<Guid, string> FindAttrValue(IEntityDelegator del, IEnumerable<Guid> relatings,
            string modelName, string attrName, int transactionId)
        {
            try
            {
                if (GetTransaction(del, transactionId, out var trans,
                        $"FindAttrValue: {modelName} {attrName}"))
                {
                    return GetAttrValue(trans.Connection, trans, del, relatings, modelName, attrName);
                }
            }
            catch (Exception ex)
            {
                logger?.Error($"ModelName::{modelName} AttrName{attrName} TransactionId::{transactionId}",
                    ex, del?.Name);
                Rollback(transactionId);
                throw;
            }

            return new Dictionary<Guid, string>();
        }

        /// <summary>
        /// Gathers the attribute collection of every id in relatings, with one query per id, in a
        /// single ReadCommitted transaction on its own connection.
        /// </summary>
        public virtual IdKeyedCollection<EntityAttrCollection> FindAttrs(IEntityDelegator del,
            IEnumerable<Guid> relatings,
            string modelName)
        {
            using (var connection = PrepareConnection())
            {
                using (var trans = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        var res = GetAttributes(connection, trans, del, relatings, modelName);

                        trans.Commit();
                        return res;
                    }
                    catch (Exception ex)
                    {
                        logger?.Error("ModelName::" + modelName, ex, del?.Name);
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Transactional FindAttrs. An unknown id returns an empty keyed collection.
        /// </summary>
        public virtual IdKeyedCollection<EntityAttrCollection> FindAttrs(IEntityDelegator del,
            IEnumerable<Guid> relatings,
            string modelName, int transactionId)
        {
            try
            {
                if (GetTransaction(del, transactionId, out var trans, "FindAttrs " + modelName))
                {
                    return GetAttributes(trans.Connection, trans, del, relatings, modelName);
                }
            }
            catch (Exception ex)
            {
                logger?.Error($"ModelName::{modelName}\nTransationId::{transactionId}", ex,
                    del?.Name);
                Rollback(transactionId);
                throw;
            }

            return new IdKeyedCollection<EntityAttrCollection>();
        }

        /// <summary>
        /// Runs the COUNT command from PrepareCount. Convert.ToInt32 turns a null scalar into 0. No
        /// explicit close is made here, so the using block disposes the connection.
        /// </summary>
        public virtual int Count(IEntityDelegator del, EntityQuery query, string field)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var res = PrepareCount(del, query, field);
                    res.Connection = connection;
                    LogQuery(res);

                    return Convert.ToInt32(res.ExecuteScalar());
                }
                catch (Exception ex)
                {
                    logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns -1 when the id is not registered, a value no real count can have. This catch
        /// does not log: it only rolls back and rethrows.
        /// </summary>
        public virtual int Count(IEntityDelegator del, EntityQuery query, string field, int transactionId)
        {
            try
            {
                if (GetTransaction(del, transactionId, out var trans, $"Count: {query} {field}"))
                {
                    var res = PrepareCount(del, query, field);
                    res.Connection = trans.Connection;
                    res.Transaction = trans;
                    LogQuery(res);

                    return Convert.ToInt32(res.ExecuteScalar());
                }
            }
            catch
            {
                Rollback(transactionId);
                throw;
            }

            return -1;
        }

        /// <summary>
        /// Returns the raw scalar of the MAX command. When no row matches, SQL MAX yields NULL,
        /// which ADO.NET returns as DBNull.Value.
        /// </summary>
        public object Max(IEntityDelegator del, EntityQuery query, string field)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var res = PrepareMax(del, query, field);
                    res.Connection = connection;
                    LogQuery(res);

                    return res.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                    throw;
                }
            }
        }

        /// <summary>
        /// When the id is not registered, the result is the boxed int -1 rather than null or
        /// DBNull.
        /// </summary>
        public object Max(IEntityDelegator del, EntityQuery query, string field, int transactionId)
        {
            try
            {
                if (GetTransaction(del, transactionId, out var trans, $"Max: {query} {field}"))
                {
                    var res = PrepareMax(del, query, field);
                    res.Connection = trans.Connection;
                    res.Transaction = trans;
                    LogQuery(res);

                    return res.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                Rollback(transactionId);
                throw;
            }

            return -1;
        }

        /// <summary>
        /// Same as Max, but with MIN. A match with no rows comes back as DBNull.Value.
        /// </summary>
        public object Min(IEntityDelegator del, EntityQuery query, string field)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var res = PrepareMin(del, query, field);
                    res.Connection = connection;
                    LogQuery(res);

                    return res.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                    throw;
                }
            }
        }

        /// <summary>
        /// An unknown id gives the boxed int -1. Failures are rolled back and rethrown without
        /// logging.
        /// </summary>
        public object Min(IEntityDelegator del, EntityQuery query, string field, int transactionId)
        {
            try
            {
                if (GetTransaction(del, transactionId, out var trans, $"Min: {query} {field}"))
                {
                    var res = PrepareMin(del, query, field);
                    res.Connection = trans.Connection;
                    res.Transaction = trans;
                    LogQuery(res);

                    return res.ExecuteScalar();
                }
            }
            catch
            {
                Rollback(transactionId);
                throw;
            }

            return -1;
        }

        /// <summary>
        /// Returns the raw SUM scalar. A sum over no rows is DBNull.Value, not 0.
        /// </summary>
        public object Sum(IEntityDelegator del, EntityQuery query, string field)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var res = PrepareSum(del, query, field);
                    res.Connection = connection;
                    LogQuery(res);

                    return res.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                    throw;
                }
            }
        }

        /// <summary>
        /// An unknown id gives the boxed int -1. As in Count and Min, the catch only rolls back and
        /// rethrows.
        /// </summary>
        public object Sum(IEntityDelegator del, EntityQuery query, string field, int transactionId)
        {
            try
            {
                if (GetTransaction(del, transactionId, out var trans, $"Sum: {query} {field}"))
                {
                    var res = PrepareSum(del, query, field);
                    res.Connection = trans.Connection;
                    res.Transaction = trans;
                    LogQuery(res);

                    return res.ExecuteScalar();
                }
            }
            catch
            {
                Rollback(transactionId);
                throw;
            }

            return -1;
        }

        /// <summary>
        /// Runs a grouped select that PrepareFunction builds from the plain fields and the
        /// SimpleFunction list, and lets FunctionFromReader turn the reader into rows.
        /// </summary>
        public Collection<object[]> Function(IEntityDelegator del, EntityQuery query, string[] fields,
            Collection<SimpleFunction> sFuntions)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var cmd = PrepareFunction(del, query, fields, sFuntions);
                    cmd.Connection = connection;
                    LogQuery(cmd);

                    return FunctionFromReader(del, query, cmd.ExecuteReader(), fields, sFuntions);
                }
                catch (Exception ex)
                {
                    logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                    throw;
                }
            }
        }

        public Collection<object[]> Function(IEntityDelegator del, EntityQuery query, string[] fields,
            Collection<SimpleFunction> sFuntions, int transactionId)
        {
            try
            {
                // History text of the functions: their ToString values joined with ", ", or empty
                // when the collection is null or empty. The Count check keeps the seedless
                // Aggregate from throwing on an empty collection.
                var funcS = sFuntions?.Count > 0 ? sFuntions?.Select(a => a.ToString()).Aggregate((a, b) => a + ", " + b) : "";
                if (GetTransaction(del, transactionId, out var trans,
                        $"Function: {query} {(fields != null ? string.Join(", ", fields) : null)} {funcS}"))
                {
                    var cmd = PrepareFunction(del, query, fields, sFuntions);
                    cmd.Connection = trans.Connection;
                    cmd.Transaction = trans;
                    LogQuery(cmd);

                    return FunctionFromReader(del, query, cmd.ExecuteReader(), fields, sFuntions);
                }
            }
            catch
            {
                Rollback(transactionId);
                throw;
            }

            return new Collection<object[]>();
        }

        /// <summary>
        /// Applies the update functions to every row the query selects, in one statement on its own
        /// connection. With no conditions, groups or links, PrepareUpdate targets every row of the
        /// table.
        /// </summary>
        public void Update(IEntityDelegator del, EntityQuery query, Collection<UpdateFunction> upFunctions)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var cmd = PrepareUpdate(del, query, upFunctions);
                    cmd.Connection = connection;
                    LogQuery(cmd);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                    throw;
                }
            }
        }

        public void Update(IEntityDelegator del, EntityQuery query, Collection<UpdateFunction> upFunctions,
            int transactionId)
        {
            try
            {
                // Same history text as in Function. An unknown id leaves the update unexecuted.
                var funcS = upFunctions?.Count > 0 ? upFunctions?.Select(a => a.ToString()).Aggregate((a, b) => a + ", " + b) : "";
                if (GetTransaction(del, transactionId, out var trans, $"Update: {query} {funcS}"))
                {
                    var cmd = PrepareUpdate(del, query, upFunctions);
                    cmd.Connection = trans.Connection;
                    cmd.Transaction = trans;
                    LogQuery(cmd);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                Rollback(transactionId);
                throw;
            }
        }

        /// <summary>
        /// 使用query的限定條件, 只更新所定的欄位
        /// </summary>
        public virtual void UpdateFields(IEntityDelegator del, EntityQuery query, IList<string> fields, IList values)
        {
            // PrepareUpdateFields pairs fields with values, and the command runs on a fresh
            // connection without a transaction.
            using (var connection = PrepareConnection())
            {
                try
                {
                    var cmd = PrepareUpdateFields(del, query, fields, values);
                    cmd.Connection = connection;
                    LogQuery(cmd);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                    throw;
                }
            }
        }

        public virtual void UpdateFields(IEntityDelegator del, EntityQuery query, IList<string> fields, IList values,
            int transactionId)
        {
            try
            {
                // The fields are joined for the history text with a seedless Aggregate, so a
                // non-null but empty list throws here. That exception goes through the catch,
                // which logs it and rolls the transaction back.
                if (GetTransaction(del, transactionId, out var trans,
                        $"UpdateFields: {query} {(fields != null ? fields.Aggregate((a, b) => a + ", " + b) : null)}"))
                {
                    var cmd = PrepareUpdateFields(del, query, fields, values);
                    cmd.Connection = trans.Connection;
                    cmd.Transaction = trans;
                    LogQuery(cmd);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                // Rollback
                Rollback(transactionId);
                throw;
            }
        }

        /// <summary>
        /// Deletes every row the query selects, on its own connection. PrepareRemove shows how
        /// links change the statement.
        /// </summary>
        public virtual void Remove(IEntityDelegator del, EntityQuery query)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var cmd = PrepareRemove(del, query);
                    cmd.Connection = connection;
                    LogQuery(cmd);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                    throw;
                }
            }
        }

        public virtual void Remove(IEntityDelegator del, EntityQuery query, int transactionId)
        {
            try
            {
                if (GetTransaction(del, transactionId, out var trans, $"Remove: {query}"))
                {
                    var cmd = PrepareRemove(del, query);
                    cmd.Connection = trans.Connection;
                    cmd.Transaction = trans;
                    LogQuery(cmd);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                logger?.Error("ModelName::" + query.Model, ex, del?.Name);
                // Rollback
                Rollback(transactionId);
                throw;
            }
        }

        /// <summary>
        /// Allocates the id, creates the provider transaction and registers it, all under the
        /// registry lock. If PrepareTransaction throws, the counter has already advanced, so that
        /// id is skipped and nothing is registered.
        /// </summary>
        public virtual int BeginTransaction(IsolationLevel level)
        {
            int transId;
            TransInfo t;
            lock (transactions)
            {
                transId = transIds++;
                t = new TransInfo
                {
                    Id = transId,
                    LastActivity = DateTimeOffset.Now,
                    Trans = PrepareTransaction(level)
                };
                transactions[t.Id] = t;
            }

            return transId;
        }

        public virtual bool Commit(int transactionId)
        {
            lock (transactions)
            {
                // Returns false for an unknown id. GetTransaction locks the same object again,
                // which is allowed because C# locks are reentrant on the same thread.
                if (!GetTransaction(null, transactionId, out var trans, "Commit"))
                {
                    return false;
                }

                try
                {
                    trans.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    // If the commit fails, a rollback is tried. A failure of that rollback is only
                    // logged, and the original commit exception is the one rethrown.
                    logger?.Error($"TransactionId::{transactionId}", ex, "NA");
                    // Rollback
                    try
                    {
                        trans.Rollback();
                    }
                    catch (Exception e)
                    {
                        logger?.Error("Failed to rollback transaction:", e, "NA");
                    }

                    throw;
                }
                finally
                {
                    // Whatever the outcome, the id is unregistered and the connection closed, so a
                    // failed commit also ends the transaction for every later call.
                    transactions.Remove(transactionId);
                    // Uses ?. because a finished transaction may report a null Connection, as
                    // SqlClient's does.
                    trans.Connection?.Close();
                }
            }
        }

        /// <summary>
        /// Unknown ids return quietly, so the Rollback calls in the catch blocks cause no error
        /// when the id is already gone. A rollback exception propagates, but finally still
        /// unregisters the id and closes the connection.
        /// </summary>
        public virtual void Rollback(int transactionId)
        {
            lock (transactions)
            {
                if (!GetTransaction(null, transactionId, out var trans, "Rollback"))
                {
                    return;
                }

                try
                {
                    trans.Rollback();
                }
                finally
                {
                    transactions.Remove(transactionId);
                    trans.Connection?.Close();
                }
            }
        }

        /// <param name="constraint">
        /// 資料庫裡連線的條件名稱
        /// </param>
        public virtual string[] GetConstraint(string constraint)
        {
            return null;
        }

        #endregion

        #region IDataAccess Members

        /// <summary>
        /// True from BeginTransaction until Commit or Rollback, including the rollback that a
        /// failing transactional call makes by itself.
        /// </summary>
        public bool ExistsTransaction(int transactionId)
        {
            lock (transactions)
            {
                return transactions.ContainsKey(transactionId);
            }
        }

        /// <summary>
        /// Runs a Query, which wraps an EntityQuery, on its own connection and converts the reader
        /// through QueryFromReader. Errors are logged with the wrapped query's model.
        /// </summary>
        public Collection<object[]> ExecuteQuery(IEntityDelegator del, Query query)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var cmd = PrepareQuery(del, query);
                    cmd.Connection = connection;
                    LogQuery(cmd);
                    return QueryFromReader(del, query, cmd.ExecuteReader());
                }
                catch (Exception ex)
                {
                    logger?.Error("ModelName::" + query.EntityQuery.Model, ex, del?.Name);
                    throw;
                }
            }
        }

        /// <summary>
        /// An unknown id returns an empty collection. A failure is logged with the wrapped query's
        /// model, rolled back and rethrown.
        /// </summary>
        public Collection<object[]> ExecuteQuery(IEntityDelegator del, Query query, int transactionId)
        {
            try
            {
                if (GetTransaction(del, transactionId, out var trans, $"ExecuteQuery: {query}"))
                {
                    var cmd = PrepareQuery(del, query);
                    cmd.Connection = trans.Connection;
                    cmd.Transaction = trans;
                    LogQuery(cmd);
                    return QueryFromReader(del, query, cmd.ExecuteReader());
                }
            }
            catch (Exception ex)
            {
                logger?.Error("ModelName::" + query.EntityQuery.Model, ex, del?.Name);
                Rollback(transactionId);
                throw;
            }

            return new Collection<object[]>();
        }

        /// <summary>
        /// Runs the given text as is, with no parameters and no transaction, on its own connection.
        /// PrepareCommand supplies the provider command.
        /// </summary>
        public virtual void ExecuteNative(string sql)
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var cmd = PrepareCommand();
                    cmd.CommandType = CommandType.Text;
                    cmd.Connection = connection;
                    cmd.CommandText = sql;
                    LogQuery(cmd);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    logger?.Error(ex, "NA");
                    throw;
                }
            }
        }

        public virtual string Version()
        {
            using (var connection = PrepareConnection())
            {
                try
                {
                    var cmd = PrepareCommand();
                    cmd.CommandType = CommandType.Text;
                    cmd.Connection = connection;
                    // SERVERPROPERTY is a SQL Server function, so this statement is meant for SQL
                    // Server. Version is virtual and can be overridden.
                    cmd.CommandText = "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128))";
                    LogQuery(cmd);
                    // "?" is returned only when ExecuteScalar yields null, which means no row came
                    // back. A database NULL arrives as DBNull.Value, whose ToString is an empty
                    // string.
                    return (cmd.ExecuteScalar()?.ToString()) ?? "?";
                }
                catch (Exception ex)
                {
                    logger?.Error(ex, "NA");
                    throw;
                }
            }
        }

        #endregion

        /// <summary>
        /// One round trip per id: each command gets the shared connection and transaction, and its
        /// reader goes to AttrsFromReader, whose result is added to the keyed collection. relatings
        /// is enumerated once.
        /// </summary>
        private IdKeyedCollection<EntityAttrCollection> GetAttributes(IDbConnection con, IDbTransaction tran,
            IEntityDelegator del, IEnumerable<Guid> relatings,
            string modelName)
        {
            var res = new IdKeyedCollection<EntityAttrCollection>();
            foreach (var eid in relatings)
            {
                var cmd = PrepareFindAttrs(del, modelName, eid);
                cmd.Connection = con;
                cmd.Transaction = tran;
                LogQuery(cmd);
                res.Add(AttrsFromReader(del, modelName, eid, cmd.ExecuteReader()));
            }

            return res;
        }

        /// <summary>
        /// One scalar query per id. Because the result is assigned through the indexer, a repeated
        /// id overwrites its earlier entry instead of throwing.
        /// </summary>
        private IDictionary<Guid, string> GetAttrValue(IDbConnection con, IDbTransaction tran,
            IEntityDelegator del, IEnumerable<Guid> relatings, string modelName, string attrName)
        {
            var res = new Dictionary<Guid, string>();
            foreach (var eid in relatings)
            {
                var cmd = PrepareFindAttrValue(del, modelName, eid, attrName);
                cmd.Connection = con;
                cmd.Transaction = tran;
                LogQuery(cmd);
                var attrValue = cmd.ExecuteScalar();
                // Null and DBNull both become an empty string. Any other scalar that is not a
                // string becomes null through the as cast.
                res[eid] = attrValue == null || attrValue == DBNull.Value ? string.Empty : attrValue as string;
            }

            return res;
        }

        /// <summary>
        /// An entity counts as an attribute row when its model name ends in "Attr", that model is
        /// registered in the delegator, and the model's Field contains "attrValue". The checks run
        /// in that order and stop at the first false one.
        /// </summary>
        private bool IsAttr(IEntityDelegator delegator, IEntity entity)
        {
            return entity.ModelName.EndsWith("Attr") && delegator.EntityModels.TryGetValue(entity.ModelName, out var mod) &&
                   mod.Field.Contains("attrValue");
        }

        /// <summary>
        /// The reader conversions below are left to the subclass. Each one receives a reader that
        /// this class has already executed.
        /// </summary>
        protected abstract EntityCollection EntitiesFromReader(IEntityDelegator del, EntityQuery query, IDataReader reader);

        protected abstract List<object[]> FieldsFromReader(IEntityDelegator del, EntityQuery query, IDataReader reader,
            string[] fields);

        protected abstract Collection<object[]> FunctionFromReader(IEntityDelegator del, EntityQuery query,
            IDataReader reader, string[] fields, Collection<SimpleFunction> sf);

        protected abstract Collection<object[]> QueryFromReader(IEntityDelegator del, Query query, IDataReader reader);

        protected abstract EntityAttrCollection AttrsFromReader(IEntityDelegator del, string modelName, Guid entityId,
            IDataReader reader);

        /// <summary>
        /// Receives the connection and transaction that the public Reload overloads pass in. trans
        /// is null for the overload that is not transactional.
        /// </summary>
        protected abstract IEntity Reload(IEntityDelegator del, EntityModel model, string identifier, Guid entityId,
            IDbConnection connection, IDbTransaction trans);

        /// <summary>
        /// Each path may name a file, which runs as one command, or a directory, whose top-level
        /// files run in sorted order. Paths that are neither are skipped without notice. The same
        /// command object is reused, with CommandText replaced for every file.
        /// </summary>
        protected virtual void ExecuteFileList(IEntityDelegator del, IDbCommand command, IList<string> fileList)
        {
            foreach (var itemPath in fileList)
            {
                if (File.Exists(itemPath))
                    ExecuteFile(del, command, itemPath);
                else if (Directory.Exists(itemPath))
                {
                    // Directory.GetFiles without a search option lists only the top level. Sorting
                    // the full paths with the default string comparer gives a fixed order, for
                    // example 01_tables.sql before 02_views.sql.
                    var sqlFiles = Directory.GetFiles(itemPath).OrderBy(f => f).ToList();
                    foreach (var pFile in sqlFiles) ExecuteFile(del, command, pFile);
                }
            }
        }

        /// <summary>
        /// The whole file text becomes one command. Any failure, in reading or in executing, is
        /// logged and swallowed, so ExecuteFileList goes on with the next file.
        /// </summary>
        protected virtual void ExecuteFile(IEntityDelegator del, IDbCommand command, string filePath)
        {
            try
            {
                var text = File.ReadAllText(filePath);
                command.CommandText = text;
                LogQuery(command);
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger?.Error(ex, del?.Name);
            }
        }

        /// <summary>
        /// The transaction's Connection is the one every id-based call runs its commands on, and
        /// the one Commit and Rollback close.
        /// </summary>
        protected abstract IDbTransaction PrepareTransaction(IsolationLevel level);

        /// <summary>
        /// Callers here begin transactions and execute commands on the result without calling Open,
        /// so the returned connection has to be open already.
        /// </summary>
        protected abstract IDbConnection PrepareConnection();

        /// <summary>
        /// Callers set Connection on the returned command, and Transaction when one is in use,
        /// before executing it.
        /// </summary>
        protected abstract IDbCommand PrepareCommand();

        /// <summary>
        /// A non-view entity is deleted by its EntityID from its model's table. trans may be null,
        /// as on the non-transactional Store path, and the command then runs without a transaction.
        /// </summary>
        protected virtual void OnRemove(IEntityDelegator delegator, EntityModel model,
            IEntity entity, IDbConnection connection,
            IDbTransaction trans)
        {
            // A view is removed by deleting each mutable member entity through its
            // "<alias>_identifier" value. Members with no such Guid are skipped, and nothing is
            // deleted from the view itself.
            if (model.IsView)
            {
                foreach (var me in model.MemberEntity.Where(me => me.Mutable))
                    if (entity.TryGetGuid(me.Alias + EntityQuery.IdentifierKey, out var entityID))
                    {
                        var cmd = PrepareRemove(delegator, me.Name, entityID);
                        cmd.Connection = connection;
                        if (trans != null) cmd.Transaction = trans;
                        LogQuery(cmd);
                        cmd.ExecuteNonQuery();
                    }
            }
            else
            {
                var cmd = PrepareRemove(delegator, model.Name, entity.EntityID);
                cmd.Connection = connection;
                if (trans != null) cmd.Transaction = trans;
                LogQuery(cmd);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Either deletes or writes the entity. An attribute entity whose attrValue is null, empty
        /// or whitespace, for example "  ", is removed through OnRemove instead of stored. Any
        /// other entity goes through the stored procedure from PrepareStore, and a failure is
        /// logged with the full command text and parameters, even when ShowSql is off, before it is
        /// rethrown.
        /// </summary>
        protected virtual void OnStore(IEntityDelegator delegator, IEntity entity, IDbConnection connection,
            IDbTransaction trans)
        {
            if (IsAttr(delegator, entity) && (entity["attrValue"] == null || string.IsNullOrWhiteSpace(entity["attrValue"].ToString())))
            {
                // IsAttr has already found this model in EntityModels, so this lookup hits.
                var mod = delegator.EntityModels[entity.ModelName];
                OnRemove(delegator, mod, entity, connection, trans);
                return;
            }
            var cmd = PrepareStore(delegator, entity);
            cmd.Connection = connection;
            if (trans != null) cmd.Transaction = trans;
            LogQuery(cmd);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger?.Error(QueryText(cmd) ?? "", ex, delegator.Name);
                throw;
            }
        }

        /// <summary>
        /// The reader is disposed when the using block ends, so EntitiesFromReader has to read
        /// everything it needs before it returns. The collection is tagged with the query that
        /// produced it.
        /// </summary>
        protected EntityCollection OnFindValues(IEntityDelegator del, EntityQuery query, IDbConnection connection, IDbTransaction trans)
        {
            var cmd = PrepareFindValues(del, query);
            cmd.Connection = connection;
            if (trans != null)
                cmd.Transaction = trans;
            LogQuery(cmd);
            using (var reader = cmd.ExecuteReader())
            {
                var entities = EntitiesFromReader(del, query, reader);
                entities.Query = query;
                return entities;
            }
        }

        /// <summary>
        /// Static, so the switch applies at once to every instance of every subclass.
        /// </summary>
        public static bool ShowSql { get; set; }

        /// <summary>
        /// Does nothing unless ShowSql is on. Then the text from QueryText is logged at info level
        /// with an end marker.
        /// </summary>
        protected virtual void LogQuery(IDbCommand com)
        {
            if (!ShowSql)
                return;
            var txt = QueryText(com);
            logger?.Info(txt + Environment.NewLine + "*** End query ***", "NA");
        }

        /// <summary>
        /// Builds the logged text: a begin marker, the command text, and then one "name: value"
        /// line per parameter when there are any.
        /// </summary>
        private static string QueryText(IDbCommand com)
        {
            var txt = "*** Begin query ***";
            txt += Environment.NewLine + com.CommandText;
            if (com.Parameters.Count > 0)
            {
                txt += Environment.NewLine + "Parameters";
                foreach (IDbDataParameter p in com.Parameters)
                {
                    var val = p.Value;
                    // A byte[] value is shown as a Guid when possible. The Guid constructor
                    // accepts exactly 16 bytes, so a 16-byte value prints as a Guid, while any
                    // other length throws, is ignored, and prints as the array's type name.
                    if (val is byte[])
                    {
                        try
                        {
                            val = new Guid(val as byte[]);
                        }
                        catch
                        {
                            // ignored
                        }
                    }

                    txt += Environment.NewLine + $"{p.ParameterName}: {val}";
                }
            }

            return txt;
        }

        /// <summary>
        /// With no set operations this is one select using alias prefix "t0", parameter prefix "c",
        /// ORDER BY and limit. Otherwise each part is put in parentheses, the parts are joined by
        /// builder.GetSetOp, and the whole is wrapped as derived table m so that ordering and limit
        /// apply once to the combined rows, for example SELECT * FROM ((q0) op1 (q1) op2 (q2)) m
        /// ORDER BY ...
        /// </summary>
        protected virtual IDbCommand PrepareFindValues(IEntityDelegator del, EntityQuery query)
        {
            var res = PrepareCommand();
            if (query.SetOps.Count == 0)
            {
                res.CommandText = PrepareFindValues(del, res, query, "t0", "c", true);
            }
            else
            {
                // The first part uses the prefixes "t" and "c" and gets no ORDER BY or limit of
                // its own.
                res.CommandText = "SELECT * FROM ((" + PrepareFindValues(del, res, query, "t", "c", false) + ")";
                var i = 1;
                foreach (var tuple in query.SetOps)
                {
                    // All parts add parameters to the same res.Parameters, so each part needs its
                    // own prefixes. "tt" + i is evaluated before the post-increment in "cc" +
                    // (i++), which gives tt1 and cc1 for the first set operation and tt2 and cc2
                    // for the second.
                    res.CommandText += " " + builder.GetSetOp(tuple.Item2) + " (" +
                                       PrepareFindValues(del, res, tuple.Item1, "tt" + i, "cc" + (i++), false) + ")";
                }

                res.CommandText += ") m ";
                res.CommandText += builder.GetOrderByCommand(del, query.Model, "m", query.OrderBy);
                // GetLimitCommand takes the whole text and returns its replacement rather than a
                // suffix, which is why its result is assigned, not appended.
                res.CommandText = builder.GetLimitCommand(res.CommandText, query.Limit, query.Offset);
            }

            return res;
        }

        /// <summary>
        /// Returns select SQL for one query. This is a select-all when there are no conditions,
        /// groups or links, and otherwise the builder's query select, which adds its parameters to
        /// command.Parameters.
        /// </summary>
        protected virtual string PrepareFindValues(IEntityDelegator del, IDbCommand command, EntityQuery query,
            string qprefix, string pprefix, bool addOrderLimit)
        {
            var sql = query.Conditions.Count == 0 && query.ConditionGroups.Groups.Count == 0 && query.Links.Count == 0
                ? builder.GetSelectAllCommand(del, query.Model, qprefix)
                : builder.GetSelectByQueryCommand(del, query, command.Parameters, qprefix, pprefix);
            if (addOrderLimit)
            {
                // With links the ORDER BY alias gets a "0" suffix. PrepareFindValues above passes
                // "t0", so the alias is "t00" with links and "t0" without.
                sql += builder.GetOrderByCommand(del, query.Model, query.Links.Count > 0 ? qprefix + "0" : qprefix,
                    query.OrderBy);
                sql = builder.GetLimitCommand(sql, query.Limit, query.Offset);
            }

            return sql;
        }

        /// <summary>
        /// Unlike PrepareFindValues, the set-operation form is not wrapped in a derived table. The
        /// parts are joined directly, and the ORDER BY with an empty alias and then the limit
        /// follow the last part.
        /// </summary>
        protected virtual IDbCommand PrepareFindFields(IEntityDelegator del, EntityQuery query, string[] fields)
        {
            var res = PrepareCommand();
            res.CommandType = CommandType.Text;
            if (query.SetOps.Count == 0)
            {
                res.CommandText = PrepareFindFields(del, res, query, fields, "t0", "c", true);
            }
            else
            {
                // The part prefixes are "t0" with "c", then "t1" with "cc1", "t2" with "cc2" and
                // so on, built with the same post-increment as in PrepareFindValues.
                res.CommandText = "(" + PrepareFindFields(del, res, query, fields, "t0", "c", false) + ")";
                var i = 1;
                foreach (var tuple in query.SetOps)
                {
                    res.CommandText += " " + builder.GetSetOp(tuple.Item2) + " (" +
                                      PrepareFindFields(del, res, tuple.Item1, fields, "t" + i, "cc" + (i++),
                                          false) + ")";
                }

                res.CommandText +=
                    builder.GetOrderByCommand(del, query.Model, string.Empty, query.OrderBy);
                res.CommandText = builder.GetLimitCommand(res.CommandText, query.Limit, query.Offset);
            }

            return res;
        }

        /// <summary>
        /// Uses the plain fields select when the query has no conditions, no groups and no filter
        /// or field links. Otherwise it builds the select, the optional field joins, the text that
        /// CreateQuery writes, and a WHERE.
        /// </summary>
        protected virtual string PrepareFindFields(IEntityDelegator del, IDbCommand command, EntityQuery query,
            string[] fields, string qprefix, string pprefix, bool addOrderLimit)
        {
            var rootAlias = qprefix;
            // Field links anywhere in the query's subtree need the join path, and filter links
            // need the WHERE path.
            var qHasFieldLinks = EntityQueryLinkFieldExpand.HasFieldLinksInSubtree(query);
            var qHasFilterLinks = EntityQueryLinkFieldExpand.HasFilterLinks(query);
            string sql;
            if (query.Conditions.Count == 0 && query.ConditionGroups.Groups.Count == 0 && !qHasFilterLinks
                && !qHasFieldLinks)
            {
                sql = builder.GetFindFieldsCommand(del, query.Model, qprefix, fields, query);
            }
            else
            {
                var cmd = new StringBuilder();
                var where = new StringBuilder();
                // With conditions or links the main table alias gets a "0" suffix ("t0" for prefix
                // "t"). rootAlias is reassigned so that the later ORDER BY refers to the same alias.
                rootAlias = qprefix + "0";
                var select = builder.GetFindFieldsCommand(del, query.Model, rootAlias, fields, query);
                if (qHasFieldLinks)
                {
                    var joins = new StringBuilder();
                    var joinFields = new StringBuilder();
                    builder.CreateFieldJoins(del, query, command.Parameters, rootAlias, joins, joinFields, pprefix);
                    // The field-join select columns in joinFields have to go before the last " FROM
                    // " of select, and the join clauses in joins after it. LastIndexOf is used so
                    // that a FROM inside an earlier subselect is not taken as the split point.
                    var index = select.LastIndexOf(" FROM ", StringComparison.Ordinal);
                    // A select without " FROM " gives index -1, and Substring(0, -1) throws
                    // ArgumentOutOfRangeException. For example, "SELECT t0.a FROM x t0" splits
                    // into "SELECT t0.a" and " FROM x t0"; joinFields goes between them and joins
                    // goes after.
                    cmd.Append(select.Substring(0, index));
                    cmd.Append(joinFields);
                    cmd.Append(select.Substring(index));
                    cmd.Append(joins);
                }
                else
                {
                    cmd.Append(select);
                }

                // CreateQuery writes into both builders: its output for cmd follows the select,
                // and its conditions go into where. It receives qprefix, not rootAlias.
                builder.CreateQuery(del, query, command.Parameters, cmd, where, qprefix,
                    pprefix);

                // CreateQuery leaves a trailing five-character joiner after the last condition in
                // where. Remove(Length - 5, 4) drops four of those characters, so exactly one
                // trailing character remains before the text is wrapped in WHERE. The length guard
                // skips WHERE when no condition was written.
                if (where.Length >= 5)
                {
                    where.Remove(where.Length - 5, 4);
                    cmd.AppendFormat(" WHERE {0}", where);
                }

                sql = cmd.ToString();
            }

            if (addOrderLimit)
            {
                sql += builder.GetOrderByCommand(del, query.Model, rootAlias, query.OrderBy);
                sql = builder.GetLimitCommand(sql, query.Limit, query.Offset);
            }

            return sql;
        }

        /// <summary>
        /// Finds the attribute rows of one entity. The attribute type model is read from
        /// model.Attr.TypeEntity, and the entity id is bound as the "id" Guid parameter.
        /// </summary>
        protected virtual IDbCommand PrepareFindAttrs(IEntityDelegator del, string modelName, Guid entityId)
        {
            var cmd = PrepareCommand();
            var model = del.EntityModels[modelName];
            cmd.CommandText = builder.GetFindAttrCommand(del, model, del.EntityModels[model.Attr.TypeEntity]);
            cmd.Parameters.Add(builder.GetInGuidParameter("id", entityId));
            return cmd;
        }

        /// <summary>
        /// Builds a scalar lookup of one attribute by name. The name parameter takes its field
        /// definition from the model named TypeEntity plus "Attr" and is bound as "name"; for
        /// example, TypeEntity Customer uses CustomerAttr's attrName field. The entity id is bound
        /// as "id".
        /// </summary>
        protected virtual IDbCommand PrepareFindAttrValue(IEntityDelegator del, string modelName, Guid entityId,
            string attrName)
        {
            var cmd = PrepareCommand();
            var model = del.EntityModels[modelName];
            cmd.CommandText = builder.GetFindAttrValueCommand(del, model, del.EntityModels[model.Attr.TypeEntity]);
            cmd.Parameters.Add(
                builder.CreateParameter(del.EntityModels[model.Attr.TypeEntity + "Attr"].Field["attrName"], attrName,
                    "name"));
            cmd.Parameters.Add(builder.GetInGuidParameter("id", entityId));
            return cmd;
        }

        /// <summary>
        /// Builds one of three shapes. With no conditions, groups or links every row is updated.
        /// With links the builder's linked-rows condition is appended. Otherwise CreateQuery writes
        /// the conditions with an empty alias prefix and parameter prefix "c", and they are trimmed
        /// and wrapped in WHERE.
        /// </summary>
        protected virtual IDbCommand PrepareUpdate(IEntityDelegator del, EntityQuery query,
            Collection<UpdateFunction> upFunctions)
        {
            var res = PrepareCommand();
            res.CommandType = CommandType.Text;
            var model = del.EntityModels[query.Model];

            if (query.Conditions.Count == 0 && query.ConditionGroups.Groups.Count == 0 && query.Links.Count == 0)
            {
                res.CommandText = builder.GetUpdateCommand(del, model, upFunctions, res.Parameters);
            }
            else if (query.Links.Count > 0)
            {
                res.CommandText = builder.GetUpdateCommand(del, model, upFunctions, res.Parameters) +
                                  builder.GetLinkedRowsCondition(del, query, res.Parameters);
            }
            else
            {
                var b = new StringBuilder();
                var b1 = new StringBuilder();

                b.Append(builder.GetUpdateCommand(del, model, upFunctions, res.Parameters));
                builder.CreateQuery(del, query, res.Parameters, b, b1, "", "c");

                // Unlike the find paths, there is no length guard here. This branch is only
                // reached when the query has conditions or groups, so b1 is expected to
                // hold at least one joined condition.
                b1.Remove(b1.Length - 5, 4);
                b.AppendFormat(" WHERE {0} ", b1);
                res.CommandText = b.ToString();
            }

            return res;
        }

        /// <summary>
        /// Same three shapes as PrepareUpdate, but with explicit fields and values. Only the
        /// unfiltered form ends in a semicolon.
        /// </summary>
        protected virtual IDbCommand PrepareUpdateFields(IEntityDelegator del, EntityQuery query,
            IList<string> fields, IList values)
        {
            var res = PrepareCommand();
            res.CommandType = CommandType.Text;
            var model = del.EntityModels[query.Model];

            if (query.Conditions.Count == 0 && query.ConditionGroups.Groups.Count == 0 && query.Links.Count == 0)
            {
                res.CommandText = builder.GetUpdateFieldsCommand(del, model, fields, values, res.Parameters) + ";";
            }
            else if (query.Links.Count > 0)
            {
                res.CommandText = builder.GetUpdateFieldsCommand(del, model, fields, values, res.Parameters) +
                                  builder.GetLinkedRowsCondition(del, query, res.Parameters);
            }
            else
            {
                var b = new StringBuilder();
                var b1 = new StringBuilder();

                b.Append(builder.GetUpdateFieldsCommand(del, model, fields, values, res.Parameters));
                builder.CreateQuery(del, query, res.Parameters, b, b1, "", "c");

                // Same trim as in PrepareUpdate and with no length guard, since this branch runs
                // only when conditions or groups exist.
                b1.Remove(b1.Length - 5, 4);
                b.AppendFormat(" WHERE {0} ", b1);
                res.CommandText = b.ToString();
            }

            return res;
        }

        /// <summary>
        /// Without links, the builder makes the delete from the model and the query's condition
        /// groups.
        /// </summary>
        protected virtual IDbCommand PrepareRemove(IEntityDelegator del, EntityQuery query)
        {
            var res = PrepareCommand();
            var model = del.EntityModels[query.Model];
            // With links, the delete is restricted to the rows that the query and its links select.
            res.CommandText = query.Links.Count == 0
                ? builder.GetDeleteByConditionCommand(del, model, query.ConditionGroups, res.Parameters)
                : "DELETE FROM " + builder.GetTableName(del, model) + builder.GetLinkedRowsCondition(del, query, res.Parameters);
            return res;
        }

        /// <summary>
        /// Deletes one row of the named model by id, bound as the "id" Guid parameter. OnRemove and
        /// both Remove-by-id overloads build their commands here.
        /// </summary>
        protected virtual IDbCommand PrepareRemove(IEntityDelegator del, string modelName, Guid entityId)
        {
            var cmd = PrepareCommand();
            cmd.CommandText = builder.GetRemoveFromCommand(del, builder.GetTableName(del, modelName), modelName);
            cmd.Parameters.Add(builder.GetInGuidParameter("id", entityId));
            return cmd;
        }

        /// <summary>
        /// Stores through a stored procedure whose name the builder gives for SPTypes.Update and
        /// the entity's model. The entity's values become the procedure's parameters.
        /// </summary>
        protected virtual IDbCommand PrepareStore(IEntityDelegator delegator, IEntity entity)
        {
            var cmd = PrepareCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = builder.GetSPName(SPTypes.Update, delegator, entity.ModelName);
            builder.AddParameters(delegator, cmd.Parameters, entity as EntityValue);
            return cmd;
        }

        /// <summary>
        /// COUNT, MAX, MIN and SUM are built the same way and differ only in the function name that
        /// is passed to the builder together with query.Distinct.
        /// </summary>
        protected virtual IDbCommand PrepareCount(IEntityDelegator del, EntityQuery query, string field)
        {
            return PrepareSimpleFunction(del, query, field,
                builder.GetFunctionCommand(del, query.Model, field, "COUNT", query.Distinct));
        }

        protected virtual IDbCommand PrepareMax(IEntityDelegator del, EntityQuery query, string field)
        {
            return PrepareSimpleFunction(del,
                query, field, builder.GetFunctionCommand(del, query.Model, field, "MAX", query.Distinct));
        }

        protected virtual IDbCommand PrepareMin(IEntityDelegator del, EntityQuery query, string field)
        {
            return PrepareSimpleFunction(del,
                query, field, builder.GetFunctionCommand(del, query.Model, field, "MIN", query.Distinct));
        }

        protected virtual IDbCommand PrepareSum(IEntityDelegator del, EntityQuery query, String field)
        {
            return PrepareSimpleFunction(del,
                query, field, builder.GetFunctionCommand(del, query.Model, field, "SUM", query.Distinct));
        }

        /// <summary>
        /// header holds the function select. Any condition, group or link adds a WHERE, which
        /// CreateQuery builds with the prefixes "t" and "c".
        /// </summary>
        protected virtual IDbCommand PrepareSimpleFunction(IEntityDelegator del, EntityQuery query,
            string field, string header)
        {
            var res = PrepareCommand();
            res.CommandType = CommandType.Text;

            var sql = new StringBuilder(header);
            if (query.Conditions.Count > 0 || query.ConditionGroups.Groups.Count > 0 || query.Links.Count > 0)
            {
                var b1 = new StringBuilder();
                builder.CreateQuery(del, query, res.Parameters, sql, b1, "t", "c");

                // Drops four of the five trailing joiner characters, as in PrepareFindFields,
                // before the text is wrapped in WHERE.
                b1.Remove(b1.Length - 5, 4);
                sql.AppendFormat(" WHERE {0} ", b1);
            }

            res.CommandText = sql.ToString();
            return res;
        }

        /// <summary>
        /// Builds SELECT with fields and functions, a FROM on the model's table as t0, an optional
        /// WHERE, and then GROUP BY, ORDER BY and limit. With conditions but no links, the WHERE is
        /// the condition-group text with the prefixes "c" and "t0"; with links, CreateQuery writes
        /// both the link text and the conditions.
        /// </summary>
        protected virtual IDbCommand PrepareFunction(IEntityDelegator del, EntityQuery query,
            string[] fields, Collection<SimpleFunction> sFunctions)
        {
            var res = PrepareCommand();
            res.CommandType = CommandType.Text;
            var sql = new StringBuilder(builder.GetFindFieldsCommand(fields, sFunctions));

            if (query.Links.Count == 0 && query.Conditions.Count == 0 && query.ConditionGroups.Groups.Count == 0)
            {
                sql.AppendFormat("FROM {0} t0 ",
                    builder.GetTableName(del, query.Model));
            }
            else
            {
                if (query.Links.Count == 0)
                {
                    sql.AppendFormat("FROM {0} t0 WHERE {1}",
                        builder.GetTableName(del, query.Model),
                        builder.GetConditionGroupText(del,
                            del.EntityModels[query.Model], query.ConditionGroups, res.Parameters, "c",
                            "t0"));
                }
                else
                {
                    var b1 = new StringBuilder();
                    sql.AppendFormat(" FROM {0} t0",
                        builder.GetTableName(del, query.Model));

                    builder.CreateQuery(del, query, res.Parameters, sql, b1, "t", "c");

                    b1.Remove(b1.Length - 5, 4);
                    sql.AppendFormat(" WHERE {0} ", b1);
                }
            }

            // The GROUP BY list is the query's GroupBy names, then the non-empty field names, then
            // each ORDER BY column. For example, GroupBy [a], fields [b, ""] and OrderBy [(c,
            // ...)] give a, b, c; duplicates are not removed here.
            var list = new Collection<string>();
            foreach (var s in query.GroupBy) list.Add(s);

            // Empty names are skipped, as the select skips them.
            if (fields != null)
                foreach (var s in fields.Where(s => !string.IsNullOrEmpty(s)))
                    list.Add(s);

            foreach (var tuple in query.OrderBy) list.Add(tuple.Item1);

            res.CommandText = sql + builder.GetGroupByCommand("t0", list) +
                              builder.GetOrderByCommand(del, query.Model, "t0", query.OrderBy);
            res.CommandText = builder.GetLimitCommand(res.CommandText, query.Limit, query.Offset);
            return res;
        }

        /// <summary>
        /// aliases maps each EntityQuery Id to its table alias and model. With no filtering only
        /// the root is registered, as t0. Otherwise CreateQuery fills aliases along with the FROM
        /// and WHERE text, and the root's alias is read back from it, so CreateQuery has to
        /// register the root query's Id.
        /// </summary>
        protected virtual IDbCommand PrepareQuery(IEntityDelegator del, Query query)
        {
            var res = PrepareCommand();
            res.CommandType = CommandType.Text;
            var aliases = new Dictionary<Guid, Tuple<string, string>>();
            var qHasFieldLinks = EntityQueryLinkFieldExpand.HasFieldLinksInSubtree(query.EntityQuery);
            if (query.EntityQuery.Conditions.Count == 0 && query.EntityQuery.ConditionGroups.Groups.Count == 0 &&
                query.EntityQuery.Links.Count == 0)
            {
                aliases.Add(query.EntityQuery.Id,
                    new Tuple<string, string>("t0", query.EntityQuery.Model));
                res.CommandText = builder.GetFindFieldsCommand(del, query, builder.GetTableName(del,
                    query.EntityQuery.Model), aliases) + builder.GetGroupByCommand(del, query, aliases) +
                                  builder.GetOrderByCommand(query, aliases);
                res.CommandText = builder.GetLimitCommand(res.CommandText, query.Limit, query.Offset);
            }
            else
            {
                var from = new StringBuilder();
                var where = new StringBuilder();

                builder.CreateQuery(del, query.EntityQuery, res.Parameters, from, where, "t", "c", aliases);

                var clauses = new StringBuilder();
                if (qHasFieldLinks)
                {
                    var joins = new StringBuilder();
                    var prefix = aliases[query.EntityQuery.Id].Item1;
                    builder.CreateFieldJoins(del, query.EntityQuery, res.Parameters, prefix, joins, "c",
                        aliases);
                    clauses.Append(joins);
                }

                // The select is built only after CreateQuery and CreateFieldJoins have filled
                // aliases, so it can name every aliased table.
                var select = builder.GetFindFieldsCommand(del, query, builder.GetTableName(del,
                    query.EntityQuery.Model), aliases);

                // The clauses follow in this order: field joins, CreateQuery's FROM text, WHERE,
                // GROUP BY and ORDER BY.
                clauses.Append(from);
                // The length guard skips WHERE when CreateQuery wrote no condition. Otherwise the
                // same four-character trim as in PrepareFindFields applies.
                if (where.Length >= 5)
                {
                    where.Remove(where.Length - 5, 4);
                    clauses.AppendFormat(" WHERE {0} ", where);
                }

                clauses.AppendFormat(" {0} {1} ", builder.GetGroupByCommand(del, query, aliases),
                    builder.GetOrderByCommand(query, aliases));
                res.CommandText = select + clauses;
                res.CommandText = builder.GetLimitCommand(res.CommandText, query.Limit, query.Offset);
            }

            return res;
        }

        /// <summary>
        /// Returns MinValue for an unknown or finished id. The time is set by BeginTransaction and
        /// refreshed by every successful GetTransaction lookup.
        /// </summary>
        public DateTimeOffset LastActivity(int transId)
        {
            lock (transactions)
            {
                return transactions.TryGetValue(transId, out var t) ? t.LastActivity : DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// A snapshot taken under the lock. Executed holds the scope text of every lookup, one per
        /// line, for example "Store: Order" followed by "Remove: Order" and an id.
        /// </summary>
        public List<Tuple<int, DateTimeOffset, string>> GetTransactions()
        {
            lock (transactions)
            {
                return transactions.Select(kv =>
                    new Tuple<int, DateTimeOffset, string>(kv.Value.Id, kv.Value.LastActivity, kv.Value.Executed))
                    .ToList();
            }
        }

        /// <summary>
        /// The lookup that every id-based call goes through. A hit refreshes LastActivity and
        /// appends scope plus a newline to Executed, so the history grows with each call. A miss
        /// sets trans to null and returns false, and callers then skip their work.
        /// </summary>
        protected bool GetTransaction(IEntityDelegator del, int transId, out IDbTransaction trans, string scope)
        {
            lock (transactions)
            {
                if (transactions.TryGetValue(transId, out var t))
                {
                    t.LastActivity = DateTimeOffset.Now;
                    t.Executed += scope + Environment.NewLine;
                    trans = t.Trans;
                    return true;
                }
            }

            trans = null;
            return false;
        }
    }
}
