using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TalroLia.Util.Logger;
using TalroLia.Util.Types;
using TalroLia.Entity.Types;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace TalroLia.Entity.Api
{
    /// <summary>
    ///     Entity delegator.
    /// </summary>
    public class EntityDelegator : IEntityDelegator
    {
        #region Static

        static readonly Dictionary<string, EntityDelegator> delegatorsCache = new Dictionary<string, EntityDelegator>();
        static readonly Dictionary<string, IList<IDelegatorCallback>> callbacks = new Dictionary<string, IList<IDelegatorCallback>>();

        /// <summary>
        /// Dictionary.Add throws ArgumentException if a delegator with the same name is already
        /// registered. On that path nothing is cached, and `useId` is set only after the add
        /// succeeds.
        /// </summary>
        internal static IEntityDelegator CreateDelegator(EntityDelegatorGroup gr, IDataAccess helper, string delName, String delAlias, Boolean useId)
        {
            lock (delegatorsCache)
            {
                EntityDelegator d = new EntityDelegator(gr, helper, delName, delAlias);
                delegatorsCache.Add(d.Name, d);
                d.UseId = useId;
                return d;
            }
        }

        /// <summary>
        /// A clone shares the group and data helper of its origin and is registered under "origin
        /// [alias]", for example "main [copy]". Null is returned when the origin is not registered.
        /// </summary>
        internal static IEntityDelegator Clone(string origin, string alias)
        {
            EntityDelegator d = GetDelegator(origin);
            if (d != null)
            {
                return CreateDelegator(d.group, d.dataHelper,origin+" ["+alias+"]", alias, d.UseId);
            }
            return null;
        }

        /// <summary>
        ///     Removes a delegator froms the cache.
        /// </summary>
        /// <param name="name">The name of the delgator.</param>
        public static void Remove(string name)
        {
            EntityDelegator d = GetDelegator(name);
            if( d == null ) return;
            // The data source is destroyed before the delegator leaves the cache, so a failure
            // there keeps it registered.
            d.dataHelper.DestroyDataSource( d );
            lock (delegatorsCache) delegatorsCache.Remove(name);
        }

        /// <summary>
        ///     Gets a delegator by name.
        /// </summary>
        /// <param name="name">The name of the delegator.</param>
        /// <returns>The instance of the delegator, or null if not found.</returns>
        public static EntityDelegator GetDelegator(String name)
        {
            lock (delegatorsCache)
            {
                if (delegatorsCache.ContainsKey(name))
                    return delegatorsCache[name];
                // A missing name is logged as a warning and returns null rather than throwing.
                Log.Warning("Delegator not found: " + name);
                return null;
            }
        }

        /// <summary>
        /// Gets the list of all delegators.
        /// </summary>
        public static String[] Delegators
        {
            get
            {
                lock (delegatorsCache)
                {
                    String[] r = new String[delegatorsCache.Keys.Count];
                    delegatorsCache.Keys.CopyTo(r, 0);
                    return r;
                }
            }
        }

        /// <summary>
        ///     Checks the datasource of an attached delegator.
        /// </summary>
        /// <param name="name">The name of the delegator.</param>
        /// <param name="remove">Should remove older data?.</param>
        public static Guid CheckDataSource(String name, Boolean remove, bool async=true)
        {
            EntityDelegator d;
            // An unknown name yields Guid.Empty.
            lock (delegatorsCache) delegatorsCache.TryGetValue(name, out d);
            if (d != null)
                return d.CheckDataSource(remove, async);
            return Guid.Empty;
        }
        
        private Guid GetClientId()
        {
            return Guid.Empty;
        }

        /// <summary>
        /// Performs an automatic rollback on the selected delegator
        /// </summary>
        /// <param name="clientId">The client identifier.</param>
        /// <param name="delegator">The name of the delegator.</param>
        /// <param name="minutes">The number of minutes used to determine inactivity (old transactions).</param>
        /// <returns>True if finished without damage</returns>
        public static Boolean Rollback(Guid clientId, String delegator, Int32 minutes)
        {
            if (delegator == null) return false;
            EntityDelegator d;
            lock (delegatorsCache) delegatorsCache.TryGetValue(delegator, out d);
            return d != null && d.Rollback(clientId, minutes);
        }

        /// <summary>
        /// Updates the model stamp for a certain model in a delegator
        /// </summary>
        /// <param name="delegator">Delegator in wich the update was made</param>
        /// <param name="model">Model updated</param>
        protected static void UpdateModelStamp(EntityDelegator delegator, String model)
        {
            UpdateModelStamp(delegator, new String[] { model });
        }

        /// <summary>
        /// Updates the model stamp for a certain model list
        /// </summary>
        /// <param name="delegator">Delegator in wich the update was made</param>
        /// <param name="models">Models updated</param>
        protected static void UpdateModelStamp(EntityDelegator delegator, String[] models)
        {
            // A single timestamp is taken for the whole call, so every model stamped together
            // carries the same instant and clients receive that same value.
            DateTime update = DateTime.Now;
            List<String> updatedModels = new List<string>();
            foreach (String m in models)
            {
                UpdateModelStamp(delegator, updatedModels, m, update);                
            }

            // Models listed in the group's IgnoreOnNotify still get a new stamp but are not sent
            // to callbacks. Duplicates are removed, so a model reached both directly and through a
            // view is sent once.
            String[] toSendModels = updatedModels.Where(m=>!delegator.group.IgnoreOnNotify.Contains(m)).Distinct().ToArray();

            // When every changed model is ignored or the list is empty, no callback is invoked.
            if (toSendModels.Count() == 0)
                return;
            
            IList<IDelegatorCallback> callback;
            if (callbacks.TryGetValue(delegator.Name, out callback))
            {
                // The loop walks backwards so that RemoveAt(i) in the catch does not shift the
                // indexes still to be visited.
                lock (callback)
                for (int i = callback.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        // The callback is copied into a local so that each task captures its own
                        // reference rather than the loop index.
                        IDelegatorCallback call = callback[i];
                        // Each callback is notified on its own task, so a slow client does not
                        // hold up the write that caused the change. A callback that throws is
                        // removed from the list inside its task.
                        Task.Factory.StartNew(() => 
                        {
                            try
                            {
                                call.NotifyModelStamp(toSendModels, update);
                            }
                            catch
                            {
                                try
                                {
                                    lock (callback) callback.Remove(call);
                                }
                                catch { }
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, delegator?.Name);
                        callback.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// A view stamps each of its mutable member entities. A plain model stamps every view that
        /// contains it, looked up through modelViews. The model itself is stamped afterwards.
        /// </summary>
        static void UpdateModelStamp(EntityDelegator delegator, List<String> updatedModels, String model, DateTime update) 
        {
            EntityModel mod;
            if (delegator.models.TryGetValue(model, out mod))
            {
                if (mod.IsView)
                {
                    foreach (var me in mod.MemberEntity.Where(me => me.Mutable))
                    {
                        // This indexer throws KeyNotFoundException if a member entity of the view
                        // is not itself a model of this delegator.
                        delegator.models[me.Name].LastUpdate = update;
                        updatedModels.Add(me.Name);
                    }
                }
                else
                {
                    Collection<String> c;
                    if (delegator.modelViews.TryGetValue(model, out c))
                        foreach (String m in c)
                        {
                            delegator.models[m].LastUpdate = update;
                            updatedModels.Add(m);
                        }
                }

                delegator.models[model].LastUpdate = update;
            }
            // The name is reported even when this delegator has no such model, so unknown names
            // still reach the callbacks.
            updatedModels.Add(model);
        }

        /// <summary>
        /// Updates the model stamp for a certain model in a delegator
        /// </summary>
        /// <param name="delegator">Delegator in wich the update was made</param>
        /// <param name="model">Model updated</param>
        public static void UpdateModelStamp(String delegator, String model)
        {
            UpdateModelStamp(delegator, new String[] { model });
        }

        /// <summary>
        /// Updates the model stamp for a certain model list
        /// </summary>
        /// <param name="delegator">Delegator in wich the update was made</param>
        /// <param name="models">Models updated</param>
        public static void UpdateModelStamp(String delegator, String[] models)
        {
            EntityDelegator d;
            lock (delegatorsCache) delegatorsCache.TryGetValue(delegator, out d);
            if (d != null)
            {
                UpdateModelStamp(d, models);
            }
        }

        #endregion Static

        #region Private members

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:EntityDelegator"/> use id.
        /// </summary>
        /// <value><c>true</c> if use id; otherwise, <c>false</c>.</value>
        public Boolean UseId { get; set; }

        /// <summary>
        /// Checks the datasource of this delegator.
        /// </summary>
        /// <param name="remove">Should remove older data?.</param>
        protected Guid CheckDataSource(Boolean remove, bool async = true)
        {

            // The lock is taken on the data helper, so delegators sharing one helper run their
            // checks one at a time.
            lock (dataHelper)
                return dataHelper.CheckDataSource( this, remove, async);

        }

        internal EntityDelegator(EntityDelegatorGroup gr, IDataAccess helper,
            String delName, String delAlias)
        {
            Name = delName;
            Alias = delAlias;
            group = gr;
            dataHelper = helper;
            toUpdate = new Dictionary<int, Collection<string>>();
            runningTrans = new Dictionary<Guid, Collection<int>>();
            transListeners = new Dictionary<int, Collection<EventHandler<TransactionEventArgs>>>();
            fullListeners = new Collection<EventHandler<TransactionEventArgs>>();
        }

        #endregion

        #region Entities

        /// <summary>
        /// Stores the specifyed entity
        /// </summary>
        /// <param name="entity">Entity to be stored</param>
        public void Store(IEntity entity)
        {
            dataHelper.Store(this, entity);
            entity.IsCreated = true;
            entity.IsDirty = false;
            UpdateModelStamp(this, entity.ModelName);
            // A TransactionId of -1 tells CRUD subscribers that the change was made outside any
            // transaction.
            CRUD?.Invoke(this, new CRUDEventArgs() { Entities = new IEntity[] { entity }, TransactionId = -1 });
        }

        /// <summary>
        /// Stores the specifyed entity
        /// </summary>
        /// <param name="entity">Entity to be stored</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        public void Store(IEntity entity, Int32 transactionId)
        {
            dataHelper.Store(this, entity, transactionId);
            entity.IsCreated = true;
            entity.IsDirty = false;
            Collection<String> changedModels;
            // The CRUD event for a transactional store is raised only when the transaction was
            // begun through this delegator.
            if (toUpdate.TryGetValue(transactionId, out changedModels))
            {
                if (!changedModels.Contains(entity.ModelName))
                    changedModels.Add(entity.ModelName);                
                CRUD?.Invoke(this, new CRUDEventArgs() { Entities = new IEntity[] { entity }, TransactionId = transactionId });
            }            
        }

        /// <summary>
        /// Reloads an entity from database
        /// </summary>
        /// <param name="modelName">The name of the model of the entity</param>
        /// <param name="id">The id of the entity</param>
        public IEntity Reload(String modelName, Guid id)
        {
            // Lookup is by identifier with limit 1, so null is returned when no entity has this
            // id.
            return SingleOrDefault(new EntityQuery(modelName, EntityQuery.IdentifierKey, id));
        }

        /// <summary>
        /// Reloads an entity from database
        /// </summary>
        /// <param name="modelName">The name of the model of the entity</param>
        /// <param name="id">The id of the entity</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        public IEntity Reload(String modelName, Guid id, Int32 transactionId)
        {
            return SingleOrDefault(new EntityQuery(modelName, EntityQuery.IdentifierKey, id), transactionId);
        }

        /// <summary>
        /// Remove an entity
        /// </summary>
        /// <param name="modelName">Name of the model of the entity</param>
        /// <param name="entityId">Id of the entity to remove</param>
        public void Remove(string modelName, Guid entityId)
        {
            // The stamp is applied to the mutable member, which also stamps the views that contain
            // it.
            modelName = GetMutableModel(modelName);
            if (modelName == null) return;
            dataHelper.Remove(this, modelName, entityId);
            UpdateModelStamp(this, modelName);
        }

        /// <summary>
        /// Writes against a view go to its first mutable member entity. When there is none, null is
        /// returned and the callers do nothing. An unknown model name throws from the indexer.
        /// </summary>
        private string GetMutableModel(string modelName)
        {
            var m = EntityModels[modelName];
            if (m.IsView)
            {
                var mem = m.MemberEntity.FirstOrDefault(am => am.Mutable);
                if (mem == null) return null;
                modelName = mem.Name;
            }

            return modelName;
        }

        public void Remove(string modelName, Guid entityId, int transactionId)
        {
            modelName = GetMutableModel(modelName);
            if (modelName == null) return;
            dataHelper.Remove(this, modelName, entityId, transactionId);
            Collection<String> changedModels;
            if (toUpdate.TryGetValue(transactionId, out changedModels) && !changedModels.Contains(modelName))
                changedModels.Add(modelName);
        }
        #endregion

        #region Delegator vars

        /// <summary>
        /// Gets the field type model.
        /// </summary>
        public FieldTypeModel FieldTypeModel => group.TypeModel;

        /// <summary>
        /// Gets the alias.
        /// </summary>
        public string Alias { get; }

        /// <summary>
        /// Gets the group name
        /// </summary>
        public string Group => group.Name;

        /// <summary>
        /// Creates a new entity
        /// </summary>
        /// <param name="model">Model of the entity</param>
        /// <param name="fields">Initital values</param>
        /// <returns>Created entity value</returns>
        public IEntity Create(String model, Dictionary<String, object> fields)
        {
            EntityModel em = models[model];
            IEntity ev = MakeEntityValue(em, fields);
            Store(ev);
            // The entity is reloaded after storing when any field is auto-increment, so the caller
            // sees the values generated by the data source.
            if (em.Field.Any(f => f.AutoIncrement))
            {
                ev.Reload(this);
                return ev;
            }
            return ev;
        }

        /// <summary>
        /// Creates entities.
        /// </summary>
        /// <param name="modelNames">The model names.</param>
        /// <param name="fields">The field values.</param>
        /// <returns>The entities created.</returns>
        public Collection<IEntity> Create(Collection<string> modelNames, Collection<Dictionary<string, object>> fields) 
        {
            // The names and field lists are paired by index and must have the same length;
            // otherwise ArgumentException is thrown before anything is stored.
            if (modelNames.Count != fields.Count) throw new ArgumentException();
            Collection<IEntity> created = new Collection<IEntity>();
            for (int i = 0; i < modelNames.Count; i++)
            {
                EntityModel em = models[modelNames[i]];
                IEntity ev = MakeEntityValue(em, fields[i]);
                Store(ev);
                if (em.Field.Any(f => f.AutoIncrement))
                    ev.Reload(this);
                created.Add(ev);
            }
            return created;
        }


        /// <summary>
        /// Creates a new entity asynchronically
        /// </summary>
        /// <param name="model">Model of the entity</param>
        /// <param name="fields">Initital values</param>
        public void CreateAsync(String model, Dictionary<String, object> fields)
        {
            // No reload is done here, so auto-increment values are not filled in on the stored
            // entity.
            EntityModel em = models[model];
            Store(MakeEntityValue(em, fields));
        }

        /// <summary>
        /// Creates new entities asynchronically.
        /// </summary>
        /// <param name="modelNames">The model names.</param>
        /// <param name="fields">The field values.</param>
        public void CreateAsync(Collection<string> modelNames, Collection<Dictionary<string, object>> fields)
        {
            // Each entity is stored through its own single-item collection, so a failure part-way
            // leaves the earlier entities stored.
            if (modelNames.Count != fields.Count) throw new ArgumentException();
            for (int i = 0; i < modelNames.Count; i++)
            {
                EntityCollection e = new EntityCollection(modelNames[i]);
                EntityModel em = models[modelNames[i]];
                e.Add(MakeEntityValue(em, fields[i]));
                StoreAll(e);
            }
        }

        /// <summary>
        /// Creates a new entity
        /// </summary>
        /// <param name="model">Model of the entity</param>
        /// <param name="fields">Initital values</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>Created entity value</returns>
        public IEntity Create(String model, Dictionary<String, object> fields, Int32 transactionId)
        {
            EntityModel em = models[model];
            IEntity ev = MakeEntityValue(em, fields);
            Store(ev, transactionId);
            if (em.Field.Any(f => f.AutoIncrement))
            {
                ev.Reload(this, transactionId);
                return ev;
            }
            return ev;
        }

        /// <summary>
        /// Creates a new entity asynchronically
        /// </summary>
        /// <param name="model">Model of the entity</param>
        /// <param name="fields">Initital values</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        public void CreateAsync(String model, Dictionary<String, object> fields, Int32 transactionId)
        {
            EntityModel em = models[model];
            Store(MakeEntityValue(em, fields), transactionId);
        }

        /// <summary>
        /// Creates entities.
        /// </summary>
        /// <param name="modelNames">The model names.</param>
        /// <param name="fields">The field values.</param>
        /// <param name="transactionId">The transaction id.</param>
        /// <returns>The entities created.</returns>
        public Collection<IEntity> Create(Collection<string> modelNames, Collection<Dictionary<string, object>> fields, Int32 transactionId)
        {
            if (modelNames.Count != fields.Count) throw new ArgumentException();
            Collection<IEntity> created = new Collection<IEntity>();
            for (int i = 0; i < modelNames.Count; i++)
            {
                EntityModel em = models[modelNames[i]];
                IEntity ev = MakeEntityValue(em, fields[i]);
                Store(ev, transactionId);
                if (em.Field.Any(f => f.AutoIncrement))
                    ev.Reload(this, transactionId);
                created.Add(ev);
            }
            return created;
        }


        /// <summary>
        /// Creates new entities asynchronically
        /// </summary>
        /// <param name="modelNames">The model names.</param>
        /// <param name="fields">The field values.</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        public void CreateAsync(Collection<String> modelNames, Collection<Dictionary<string, object>> fields, Int32 transactionId)
        {
            if (modelNames.Count != fields.Count) throw new ArgumentException();
            for (int i = 0; i < modelNames.Count; i++)
            {
                EntityCollection e = new EntityCollection(modelNames[i]);
                EntityModel em = models[modelNames[i]];
                e.Add(MakeEntityValue(em, fields[i]));
                StoreAll(e, transactionId);
            }
        }

        /// <summary>
        /// Creates a new entity "in memory"
        /// </summary>
        /// <param name="model">The model of the new entity</param>
        /// <param name="fields">The fields to be used in the initialization</param>
        /// <returns>The entity created</returns>
        public IEntity MakeEntityValue(String model, Dictionary<String, object> fields)
        {
            if (!models.Contains(model))
            {
                KeyNotFoundException e = new KeyNotFoundException("Model not found " + model);
                Log.Error(e, Name);
                throw e;
            }
            return MakeEntityValue(models[model], fields);
        }

        public IEntity MakeEntityValue(String model)
        {
            return MakeEntityValue(model, null);
        }

        /// <summary>
        /// Creates a new entity "in memory"
        /// </summary>
        /// <param name="model">The model of the new entity</param>
        /// <param name="fields">The fields to be used in the initialization</param>
        /// <returns>The entity created</returns>
        public IEntity MakeEntityValue(EntityModel model, Dictionary<String, object> fields)
        {
            return EntityValue.MakeEntityValue(this, model, fields);
        }

        /// <summary>
        /// The name of this delegator
        /// </summary>
        public String Name { get; private set; }

        /// <summary>
        /// Delegate event to subcribe to create, remove and update operations.
        /// </summary>
        public event EventHandler<CRUDEventArgs> CRUD;

        /// <summary>
        /// Gets last update time for specified model in this delegator
        /// </summary>
        /// <param name="modelName">Model to be checked in this delegator</param>
        /// <returns>Date of last update</returns>
        public DateTime GetModelStamp(String modelName)
        {
            EntityModel mod;
            if (models.TryGetValue(modelName, out mod))
                return mod.LastUpdate;
            else
            {
                KeyNotFoundException e = new KeyNotFoundException("Model not found: " + modelName + " ");
                Log.Error(e, Name);
                throw e;
            }
        }

        /// <summary>
        /// Gets all the models names
        /// </summary>
        public ICollection<string> ModelsNames => models.Keys;

        /// <summary>
        /// Gets or set models
        /// </summary>
        public NameKeyedCollection<EntityModel> EntityModels
        {
            get => models;
            // modelViews is rebuilt every time the models are replaced. It maps each member entity
            // name to the views that list it; for example, views V1 and V2 both containing A give
            // A -> [V1, V2].
            set
            {
                models = value;
                modelViews = new Dictionary<string, Collection<string>>();
                foreach (EntityModel m in models)
                    if (m.IsView)
                    {
                        foreach (MemberEntity me in m.MemberEntity)
                        {
                            Collection<string> strings;
                            if (!modelViews.TryGetValue(me.Name, out strings))
                            {
                                strings = new Collection<string>();
                                modelViews[me.Name] = strings;
                            }

                            strings.Add(m.Name);
                        }
                    }
            }
        }

        /// <summary>
        /// Determines whether Conflict clause must be used
        /// </summary>
        /// <param name="modelName">The model name of relationship</param>
        /// <returns></returns>
        public bool ShouldUseOnConflict(string modelName)
        {
            return !group.DisableOnConflict.Contains(modelName);
        }

        #endregion

        #region Data

        private NameKeyedCollection<EntityModel> models;
        private readonly Dictionary<int, Collection<String>> toUpdate;
        Dictionary<string, Collection<string>> modelViews;
        readonly Dictionary<Guid, Collection<Int32>> runningTrans;
        readonly Collection<EventHandler<TransactionEventArgs>> fullListeners;
        readonly Dictionary<Int32, Collection<EventHandler<TransactionEventArgs>>> transListeners;
        readonly IDataAccess dataHelper;
        readonly EntityDelegatorGroup group;

        /// <summary>
        /// Gets the fields with types.
        /// </summary>
        /// <param name="modelName">Name of the model.</param>
        /// <returns>The fields with types.</returns>
        public EntityFieldInfo GetFieldsWithType(String modelName)
        {
            return models[modelName].GetFieldsWithType(this.FieldTypeModel);
        }

        /// <summary>
        /// Loads an entity data.
        /// </summary>
        /// <param name="datas">The datas.</param>
        /// <returns></returns>
        public bool LoadEntityData(EntityDataCollection datas)
        {
            if (datas != null)
            {
                // Entities are grouped per model, so each StoreAll call carries a single model and
                // one stamp set.
                Dictionary<String, EntityCollection> fieldsByModel = new Dictionary<string, EntityCollection>();
                foreach (EntityData e in datas.EntityData)
                {
                    EntityCollection ec;
                    if (!fieldsByModel.TryGetValue(e.Model, out ec))
                        fieldsByModel[e.Model] = ec = new EntityCollection(e.Model);
                    Dictionary<String, Object> values = e.ToDictionary();
                    // Raw values are converted with the field type model before the entity is
                    // built.
                    EntityModels[e.Model].ReConvertValues(this.FieldTypeModel, values);
                    ec.Add(MakeEntityValue(e.Model, values));
                }

                // On failure the error is logged and false is returned. Models stored before the
                // failing one stay stored, and maintenance is skipped.
                try
                {
                    foreach (var ec in fieldsByModel.Values)
                        StoreAll(ec);

                    dataHelper.Maintenance(this);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Error(e, Name);
                }
            }
            return false;
        }


        /// <summary>
        /// Loads the valid entity data stored in DataCollection into delegator.
        /// </summary>
        /// <param name="datas">The DataCollection with data to be stored into delegator.</param>
        /// <returns>The number of values stored in delegator.</returns>
        public int LoadValidEntityData( EntityDataCollection datas )
        {
            // Returns the number of entities stored. Entities that fail to store are logged and
            // skipped, so a count lower than the input size means partial loading.
            int result = 0;
            if (datas == null) return result;
            foreach (EntityData e in datas.EntityData)
            {
                Dictionary<string, object> values = e.ToDictionary();
                EntityModels[e.Model].ReConvertValues(this.FieldTypeModel, values);
                IEntity ec = MakeEntityValue(e.Model, values); 
                try
                {
                    Store(ec);
                    result++;
                }
                catch (Exception exc)
                {
                    Log.Error(exc, Name);
                }
            }
            // Maintenance runs even when some or all of the stores failed.
            dataHelper.Maintenance(this);
            return result;
        }

        #endregion

        #region Function

        /// <summary>
        /// Obtains a single value based on the query, fields and selected functions.
        /// </summary>
        /// <param name="query">The query to filter the data.</param>
        /// <param name="fields">The fields to obtain data.</param>
        /// <param name="sFuntion">The selected function.</param>
        /// <returns>The list of values results.</returns>
        public Collection<object[]> Function(EntityQuery query, string[] fields, SimpleFunction sFuntion)
        {
            return Function(ExpandQuery(query), fields, new Collection<SimpleFunction> { sFuntion });
        }

        /// <summary>
        /// Obtains a single value based on the query, fields and selected functions.
        /// </summary>
        /// <param name="query">The query to filter the data.</param>
        /// <param name="fields">The fields to obtain data.</param>
        /// <param name="sFuntion">The selected function.</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>The list of values results.</returns>
        public Collection<object[]> Function(EntityQuery query, string[] fields, SimpleFunction sFuntion, int transactionId)
        {
            return Function(ExpandQuery(query), fields, new Collection<SimpleFunction> {sFuntion }, transactionId);
        }


        #endregion

        #region Find

        /// <summary>
        /// Finds an entity by id
        /// </summary>
        /// <param name="modelName">The name of the model of the entity</param>
        /// <param name="id">The identifier of the entity</param>
        /// <returns>With the entity found or null</returns>
        public IEntity FindById(string modelName, Guid id)
        {
            return Reload(modelName, id);
        }

        /// <summary>
        /// Finds an entity by id
        /// </summary>

        /// <param name="modelName">The name of the model of the entity</param>
        /// <param name="id">The identifier of the entity</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the entity found or null</returns>
        public IEntity FindById(string modelName, Guid id, int transactionId)
        {
            return Reload(modelName, id, transactionId);
        }

        /// <summary>
        /// Stores a group of entities.
        /// </summary>
        /// <param name="entities">The entities being modified.</param>
        public void StoreAll(EntityCollection entities)
        {
            // A null or empty collection returns before the data layer is called and raises no
            // stamp or CRUD event.
            if (entities == null || entities.Count == 0) return;
            dataHelper.StoreAll(this, entities);
            foreach (IEntity entity in entities) { entity.IsCreated = true; entity.IsDirty = false; }
            // Model names are de-duplicated, so a batch with many entities of one model stamps
            // that model once.
            UpdateModelStamp(this, entities.Select(ent => ent.ModelName).Distinct().ToArray());
            CRUD?.Invoke(this, new CRUDEventArgs() { Entities = entities, TransactionId = -1 });
        }

        /// <summary>
        /// Stores a group of entities.
        /// </summary>
        /// <param name="entities">The entities being modified.</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        public void StoreAll(EntityCollection entities, int transactionId)
        {
            dataHelper.StoreAll(this, entities, transactionId);
            foreach (IEntity entity in entities) { entity.IsCreated = true; entity.IsDirty = false; }
            Collection<string> changedModels;
            if (toUpdate.TryGetValue(transactionId, out changedModels))
            {
                if (entities != null)
                {
                    String model = entities.ModelName;
                    if (!changedModels.Contains(model))
                        changedModels.Add(model);
                }
                else
                    foreach (IEntity entity in entities.Where(entity => !changedModels.Contains(entity.ModelName)))
                        changedModels.Add(entity.ModelName);
                CRUD?.Invoke(this, new CRUDEventArgs() { Entities = entities, TransactionId = transactionId });
            }
        }

        /// <summary>
        /// Removes a group of entities.
        /// </summary>
        /// <param name="entities">The entities to be removed.</param>
        public void RemoveAll(EntityCollection entities)
        {
            if (entities == null || entities.Count == 0) return;
            dataHelper.RemoveAll(this, entities);
            UpdateModelStamp(this, entities.Select(ent => ent.ModelName).Distinct().ToArray());
        }

        /// <summary>
        /// Removes a group of entities.
        /// </summary>
        /// <param name="entities">The entities to be removed.</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        public void RemoveAll(EntityCollection entities, int transactionId)
        {
            if (entities == null || entities.Count == 0) return;
            dataHelper.RemoveAll(this, entities, transactionId);
            Collection<string> changedModels;
            if (toUpdate.TryGetValue(transactionId, out changedModels))
                if (entities != null)
                {
                    String model = entities.ModelName;
                    if (!changedModels.Contains(model))
                        changedModels.Add(model);
                }
                else
                    foreach (IEntity entity in entities.Where(entity => !changedModels.Contains(entity.ModelName)))
                        changedModels.Add(entity.ModelName);
        }

        /// <summary>
        /// Finds entities based on the query
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <returns>With the entities found</returns>
        public EntityCollection FindValues(EntityQuery query)
        {
            return dataHelper.FindValues(this, ExpandQuery(query));
        }

        /// <summary>
        /// Finds entities based on the query
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the entities found</returns>
        public EntityCollection FindValues(EntityQuery query, Int32 transactionId)
        {
            return dataHelper.FindValues(this, ExpandQuery(query), transactionId);
        }


        /// <summary>
        /// Finds all entities of a model
        /// </summary>
        /// <param name="model">Model name</param>
        /// <returns>With the entities found</returns>
        public EntityCollection FindValues(string model)
        {
            return FindValues(new EntityQuery(model));
        }

        /// <summary>
        /// Finds all entities of a model
        /// </summary>
        /// <param name="model">Model name</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the entities found</returns>
        public EntityCollection FindValues(string model, Int32 transactionId)
        {
            return FindValues(new EntityQuery(model), transactionId);
        }

        /// <summary>
        /// Finds entities based on the query
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="fields">The fields to obtain</param>
        /// <returns>The list of fields found</returns>
        public FieldCollection FindFields(EntityQuery query, string[] fields)
        {
            FieldCollection r = new FieldCollection();
            r.Load(dataHelper.FindFields(this, ExpandQuery(query), fields));
            return r;
        }

        /// <summary>
        /// Finds entities based on the query
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="fields">The fields to obtain</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>The list of fields found</returns>
        public FieldCollection FindFields(EntityQuery query, string[] fields, Int32 transactionId)
        {
            FieldCollection r = new FieldCollection();
            r.Load(dataHelper.FindFields(this, ExpandQuery(query), fields, transactionId));
            return r;
        }

        /// <summary>
        /// Finds an attribute for the selected entities
        /// </summary>
        /// <param name="relatings">The identifiers of the entities</param>
        /// <param name="modelName">The name of the model of the attribute</param>
        /// <param name="attrName">The name of the attribute</param>
        /// <returns>With the indexed collection of identifiers of entities as keys and the attributes values as values</returns>
        public IDictionary<Guid, String> FindAttrValue(IEnumerable<Guid> relatings, string modelName, string attrName)
        {
            return dataHelper.FindAttrValue(this, relatings, modelName, attrName);
        }

        /// <summary>
        /// Finds an attribute for the selected entities
        /// </summary>
        /// <param name="relatings">The identifiers of the entities</param>
        /// <param name="modelName">The name of the model of the attribute</param>
        /// <param name="attrName">The name of the attribute</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the indexed collection of identifiers of entities as keys and the attributes values as values</returns>
        public IDictionary<Guid, String> FindAttrValue(IEnumerable<Guid> relatings, string modelName, string attrName, Int32 transactionId)
        {
            return dataHelper.FindAttrValue(this, relatings, modelName, attrName, transactionId);
        }

        /// <summary>
        /// Finds an attribute for a selected entities
        /// </summary>
        /// <param name="relating">The identifiers of an entities</param>
        /// <param name="modelName">The name of the model of the attribute</param>
        /// <param name="attrName">The name of the attribute</param>
        /// <returns>With the value of the attribute of the entity</returns>
        public String FindAttrValue(Guid relating, string modelName, string attrName)
        {
            // Returns null when the data layer returns no value for the id.
            IDictionary<Guid, String> found = FindAttrValue(new Guid[] { relating }, modelName, attrName);
            if (!found.ContainsKey(relating))
                return null;
            return found[relating];
        }

        /// <summary>
        /// Finds an attribute for a selected entities
        /// </summary>
        /// <param name="relating">The identifiers of an entities</param>
        /// <param name="modelName">The name of the model of the attribute</param>
        /// <param name="attrName">The name of the attribute</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the value of the attribute of the entity</returns>
        public String FindAttrValue(Guid relating, string modelName, string attrName, Int32 transactionId)
        {
            IDictionary<Guid, String> found = FindAttrValue(new Guid[] { relating }, modelName, attrName, transactionId);
            if (!found.ContainsKey(relating))
                return null;
            return found[relating];
        }

        /// <summary>
        /// Finds the attribute of the single element in query
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="attrName">The name of the attribute</param>
        /// <returns>With the value of the attribute of the entity</returns>
        public string FindAttrSingleValue(EntityQuery query, string attrName)
        {
            // The identifier is fetched first, then attributes are looked up by that id. The cast
            // assumes the identifier field holds a Guid.
            object id = SingleOrDefault(ExpandQuery(query), EntityQuery.IdentifierKey);
            if (id != null)
                return FindAttrValue((Guid)id, query.Model, attrName);
            else
                return null;
        }

        /// <summary>
        /// Finds the attribute of the single element in query
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="attrName">The name of the attribute</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the value of the attribute of the entity</returns>
        public string FindAttrSingleValue(EntityQuery query, string attrName, Int32 transactionId)
        {
            object id = SingleOrDefault(ExpandQuery(query), EntityQuery.IdentifierKey, transactionId);
            if (id != null)
                return FindAttrValue((Guid)id, query.Model, attrName, transactionId);
            else
                return null;
        }

        /// <summary>
        /// Gets all attributes of the single entity in the query
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <returns>With the collection of attributes of the entity, if the attribute doesn't yet exist with empty value</returns>
        public EntityAttrCollection FindAttrs(EntityQuery query)
        {
            // When no entity matches, an empty attribute collection keyed by Guid.Empty is
            // returned instead of null.
            object id = SingleOrDefault(ExpandQuery(query), EntityQuery.IdentifierKey);
            if (id != null)
                return FindAttrs(new Guid[] { (Guid)id }, query.Model)[(Guid)id];
            else
                return new EntityAttrCollection(query.Model, Guid.Empty, true);
        }

        /// <summary>
        /// Gets all attributes of the single entity in the query
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="transId">Current transaction's identifier</param>
        /// <returns>With the collection of attributes of the entity, if the attribute doesn't yet exist with empty value</returns>
        public EntityAttrCollection FindAttrs(EntityQuery query, Int32 transId)
        {
            object id = SingleOrDefault(ExpandQuery(query), EntityQuery.IdentifierKey, transId);
            if (id != null)
                return FindAttrs(new Guid[] { (Guid)id }, query.Model, transId)[(Guid)id];
            else
                return new EntityAttrCollection(query.Model, Guid.Empty, true);
        }

        /// <summary>
        /// Updates the value of a attribute of an entity
        /// </summary>
        /// <param name="relating">Key of the entity</param>
        /// <param name="modelName">Name of the model of the entity</param>
        /// <param name="attrName">The name of the attribute</param>
        /// <param name="value">The value for the attribute</param>
        public void UpdateAttrValue(Guid relating, string modelName, string attrName, string value)
        {
            Collection<Guid> keys = new Collection<Guid>() { relating };
            IdKeyedCollection<EntityAttrCollection> eacc = dataHelper.FindAttrs(this, keys, modelName);
            // The indexer assumes the data layer returns an entry for the requested id, even when
            // no attribute is stored yet.
            EntityAttrCollection eac = eacc[relating];
            eac.SetAttrValue(attrName, value);
            eac.StoreAll(this);
        }

        /// <summary>
        /// Updates the value of an attribute in EntityAttrCollection
        /// </summary>
        /// <param name="relating">Key of the entity</param>
        /// <param name="modelName">Name of the model of the entity</param>
        /// <param name="attrName">The name of the attribute</param>
        /// <param name="value">The value for the attribute</param>
        /// <param name="transId">Current transaction's identifier</param>
        public void UpdateAttrValue(Guid relating, string modelName, string attrName, string value, Int32 transId)
        {
            Collection<Guid> keys = new Collection<Guid>() { relating };
            IdKeyedCollection<EntityAttrCollection> eacc = dataHelper.FindAttrs(this, keys, modelName, transId);
            EntityAttrCollection eac = eacc[relating];
            eac.SetAttrValue(attrName, value);
            eac.StoreAll(this, transId);
        }

        /// <summary>
        /// Gets all attributes of the selected entities
        /// </summary>
        /// <param name="relatings">The ids of the entities</param>
        /// <param name="modelName">The name of the model of the entities</param>
        /// <returns>With the collection of attributes indexed by entity id</returns>
        public IdKeyedCollection<EntityAttrCollection> FindAttrs(IEnumerable<Guid> relatings, string modelName)
        {
            return dataHelper.FindAttrs(this, relatings, modelName);
        }

        /// <summary>
        /// Gets all attributes of the selected entities
        /// </summary>
        /// <param name="relatings">The ids of the entities</param>
        /// <param name="modelName">The name of the model of the entities</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the collection of attributes indexed by entity id</returns>
        public IdKeyedCollection<EntityAttrCollection> FindAttrs(IEnumerable<Guid> relatings, string modelName, Int32 transactionId)
        {
            return dataHelper.FindAttrs(this, relatings, modelName, transactionId);
        }

        /// <summary>
        /// Gets all attributes of the specified entity
        /// </summary>
        /// <param name="modelName">The name of the model of the entity</param>
        /// <param name="entityId">The id of the entity</param>
        /// <returns>With the collection of attributes of the entity, if the attribute doesn't yet exist with empty value</returns>
        public EntityAttrCollection FindAttrs(string modelName, Guid entityId)
        {
            IdKeyedCollection<EntityAttrCollection> found = FindAttrs(new List<Guid> { entityId }, modelName);
            // Unlike FindAttrs(query), this overload returns null when nothing is found.
            if (found == null || !found.Contains(entityId)) return null;
            return found[entityId];
        }

        /// <summary>
        /// Gets all attributes of the specified entity
        /// </summary>
        /// <param name="modelName">The name of the model of the entity</param>
        /// <param name="entityId">The id of the entity</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the collection of attributes of the entity, if the attribute doesn't yet exist with empty value</returns>
        public EntityAttrCollection FindAttrs(string modelName, Guid entityId, Int32 transactionId)
        {
            IdKeyedCollection<EntityAttrCollection> found = FindAttrs(new List<Guid> { entityId }, modelName, transactionId);
            if (found == null || !found.Contains(entityId)) return null;
            return found[entityId];
        }

        /// <summary>
        /// Returns the number of entities of the query held in the specified field
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="field">The name of the field that holds the number of the entities</param>
        /// <returns>With the number of entities</returns>
        public virtual int Count(EntityQuery query, string field)
        {
            return dataHelper.Count(this, ExpandQuery(query), field);
        }

        /// <summary>
        /// Returns the number of entities of the query held in the specified field
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <returns>With the number of entities</returns>
        public virtual int Count(EntityQuery query)
        {
            // Without a field, the identifier column is counted.
            return dataHelper.Count(this, ExpandQuery(query), EntityQuery.IdentifierKey);
        }

        /// <summary>
        /// Returns the number of entities of the query held in the specified field
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="field">The name of the field that holds the number of the entities</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the number of entities</returns>
        public virtual int Count(EntityQuery query, string field, Int32 transactionId)
        {
            return dataHelper.Count(this, ExpandQuery(query), field, transactionId);
        }

        /// <summary>
        /// Returns the number of entities of the query held in the specified field
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the number of entities</returns>
        public virtual int Count(EntityQuery query, Int32 transactionId)
        {
            return dataHelper.Count(this, ExpandQuery(query), EntityQuery.IdentifierKey, transactionId);
        }

        /// <summary>
        /// Returns the maximum value of field
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="field">The name of the field</param>
        /// <returns>With the maximum value</returns>
        public object Max(EntityQuery query, string field)
        {
            return dataHelper.Max(this, ExpandQuery(query), field);
        }

        /// <summary>
        /// Returns the maximum value of field
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="field">The name of the field</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the maximum value</returns>
        public object Max(EntityQuery query, string field, Int32 transactionId)
        {
            return dataHelper.Max(this, ExpandQuery(query), field, transactionId);
        }

        /// <summary>
        /// Returns the minimum value of field
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="field">The name of the field</param>
        /// <returns>With the minimum value </returns>
        public object Min(EntityQuery query, string field)
        {
            return dataHelper.Min(this, ExpandQuery(query), field);
        }

        /// <summary>
        /// Returns the minimum value of field
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="field">The name of the field</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the minimum value </returns>
        public object Min(EntityQuery query, string field, Int32 transactionId)
        {
            return dataHelper.Min(this, ExpandQuery(query), field, transactionId);
        }

        /// <summary>
        /// Returns the sum of field
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="field">The name of the field</param>
        /// <returns>With the sum of the field between the selected entities</returns>
        public object Sum(EntityQuery query, string field)
        {
            return dataHelper.Sum(this, ExpandQuery(query), field);
        }

        /// <summary>
        /// Returns the sum of field
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="field">The name of the field</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>With the sum of the field between the selected entities</returns>
        public object Sum(EntityQuery query, string field, Int32 transactionId)
        {
            return dataHelper.Sum(this, ExpandQuery(query), field, transactionId);
        }

        /// <summary>
        /// Obtains values based on the query, fields and selected functions
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="fields">The fields to obtain data</param>
        /// <param name="sFuntions">The functions to aplly</param>
        /// <returns>The list of values results</returns>
        public Collection<object[]> Function(EntityQuery query, string[] fields, Collection<SimpleFunction> sFuntions)
        {
            return dataHelper.Function(this, ExpandQuery(query), fields, sFuntions);
        }

        /// <summary>
        /// Obtains values based on the query, fields and selected functions
        /// </summary>
        /// <param name="query">The query to filter the data</param>
        /// <param name="fields">The fields to obtain data</param>
        /// <param name="sFuntions">The functions to aplly</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>The list of values results</returns>
        public Collection<object[]> Function(EntityQuery query, string[] fields, Collection<SimpleFunction> sFuntions, int transactionId)
        {
            return dataHelper.Function(this, ExpandQuery(query), fields, sFuntions, transactionId);
        }

        /// <summary>
        /// Updates attributes of the entities in the query with the function 'upFunction'
        /// </summary>
        /// <param name="query">The query that captures the entities to be updated</param>
        /// <param name="upFunction">The update function</param>
        public void Update(EntityQuery query, UpdateFunction upFunction)
        {
            Update(query, new Collection<UpdateFunction> { upFunction });
        }

        /// <summary>
        /// Updates attribute of the entities in the query with the function 'upFunction'
        /// </summary>
        /// <param name="query">The query that captures the entities to be updated</param>
        /// <param name="upFunction">The update function</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        public void Update(EntityQuery query, UpdateFunction upFunction, Int32 transactionId)
        {
            Update(query, new Collection<UpdateFunction> { upFunction }, transactionId);
        }

        /// <summary>
        /// Updates attributes of the entities in the query with the function 'upFunction'
        /// </summary>
        /// <param name="query">The query that captures the entities to be updated</param>
        /// <param name="upFunctions">The collection of functions to be executed in the entities</param>
        public void Update(EntityQuery query, Collection<UpdateFunction> upFunctions)
        {
            dataHelper.Update(this, ExpandQuery(query), upFunctions);
            // The model named in the query is stamped right after the data layer call; views
            // containing it are stamped too.
            UpdateModelStamp(this, query.Model);
        }

        /// <summary>
        /// Updates attributes of the entities in the query with the function 'upFunction'
        /// </summary>
        /// <param name="query">The query that captures the entities to be updated</param>
        /// <param name="upFunctions">The collection of functions to be executed in the entities</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        public void Update(EntityQuery query, Collection<UpdateFunction> upFunctions, Int32 transactionId)
        {
            dataHelper.Update(this, ExpandQuery(query), upFunctions, transactionId);
            Collection<string> changedModels;
            // Inside a transaction, the stamp is deferred by recording the model until commit or
            // rollback.
            if (toUpdate.TryGetValue(transactionId, out changedModels) && !changedModels.Contains(query.Model))
                changedModels.Add(query.Model);
        }

        /// <summary>
        /// Updates fields of the entity queried
        /// </summary>
        /// <param name="query">The query that captures the entities to be updated</param>
        /// <param name="fields">The collection of field names to be updated</param>
        /// <param name="values">The collection of values of the fields to be updated</param>
        public void UpdateFields(EntityQuery query, IList<string> fields, IList values)
        {
            dataHelper.UpdateFields(this, ExpandQuery(query), fields, values);
            UpdateModelStamp(this, query.Model);
        }

        /// <summary>
        /// Updates fields of the entity queried
        /// </summary>
        /// <param name="query">The query that captures the entities to be updated</param>
        /// <param name="fields">The collection of field names to be updated</param>
        /// <param name="values">The collection of values of the fields to be updated</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        public void UpdateFields(EntityQuery query, IList<string> fields, IList values, Int32 transactionId)
        {
            dataHelper.UpdateFields(this, ExpandQuery(query), fields, values, transactionId);
            Collection<string> changedModels;
            if (toUpdate.TryGetValue(transactionId, out changedModels) && !changedModels.Contains(query.Model))
                changedModels.Add(query.Model);
        }

        /// <summary>
        /// Remove entities
        /// </summary>
        /// <param name="query">The query that captures the entities to be removed</param>
        public void Remove(EntityQuery query)
        {
            dataHelper.Remove(this, ExpandQuery(query));
            UpdateModelStamp(this, query.Model);
        }

        /// <summary>
        /// Remove entities
        /// </summary>
        /// <param name="query">The query that captures the entities to be removed</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        public void Remove(EntityQuery query, Int32 transactionId)
        {
            dataHelper.Remove(this, ExpandQuery(query), transactionId);
            Collection<string> changedModels;
            if (toUpdate.TryGetValue(transactionId, out changedModels) && !changedModels.Contains(query.Model))
                changedModels.Add(query.Model);
        }

        /// <summary>
        /// Begins a new transaction
        /// </summary>
        /// <returns>The id of the transaction</returns>
        public int BeginTransaction(IsolationLevel level)
        {
            var result = dataHelper.BeginTransaction(level);
            // This entry enables change tracking. The Store, Remove and Update overloads that take
            // a transactionId record model names, and raise CRUD, only when the id has an entry
            // here.
            toUpdate[result] = new Collection<String>();
            // GetClientId always returns Guid.Empty, so every transaction is tracked under that
            // single key in runningTrans.
            var clientId = GetClientId();
            Collection<Int32> trans;
            lock (runningTrans)
                if (!runningTrans.TryGetValue(clientId, out trans))
                    runningTrans[clientId] = trans = new Collection<Int32>();
            lock (trans) trans.Add(result);
            return result;
        }

        /// <summary>
        /// Commits a transaction
        /// </summary>
        /// <param name="transactionId">The id of the transation to be comitted</param>
        /// <returns>True if succefful</returns>
        public Boolean Commit(Int32 transactionId)
        {
            Boolean result = false;
            try
            {
                result = dataHelper.Commit(transactionId);

                Collection<String> changedModels;
                if (result && toUpdate.TryGetValue(transactionId, out changedModels))
                    UpdateModelStamp(this, changedModels.Distinct().ToArray());
                return result;
            }
            catch (Exception e)
            {
                Log.Error(e, Name);
                throw;
            }
            finally
            {
                // This bookkeeping runs whether Commit returned or threw. Listeners receive
                // `result`, which stays false when the commit threw.
                toUpdate.Remove(transactionId);
                var clientId = GetClientId();
                Collection<Int32> trans;
                if (runningTrans.TryGetValue(clientId, out trans)) trans.Remove(transactionId);
                PropagateTransactionEvent(transactionId, result);
            }
        }

        private void PropagateTransactionEvent(int transactionId, bool result)
        {
            // Per-transaction listeners are invoked before the delegator-wide listeners.
            var transArg = new TransactionEventArgs(this, transactionId, result);
            Collection<EventHandler<TransactionEventArgs>> toInvoke;
            if (transListeners.TryGetValue(transactionId, out toInvoke))
            {
                foreach (var handler in toInvoke)
                    handler(this, transArg);
            }
            // Per-transaction listeners fire once and are then discarded. Listeners registered
            // with RegisterListener(handler) fire for every committed or rolled-back transaction.
            transListeners.Remove(transactionId);
            foreach (var handler in fullListeners)
                handler(this, transArg);
        }


        /// <summary>
        /// Rollback a transaction
        /// </summary>
        /// <param name="transactionId">The id of the transaction to be rolledback</param>
        /// <returns></returns>
        public void Rollback(Int32 transactionId)
        {
            // Errors from the data layer's rollback are swallowed. The cleanup below still runs.
            try { dataHelper.Rollback(transactionId); }
            catch { }
            finally
            {
                // Cleanup and listener notification happen only for transactions begun through
                // this delegator, which are the ones that have a toUpdate entry.
                if (toUpdate.ContainsKey(transactionId))
                {
                    Collection<String> changedModels;
                    if (toUpdate.TryGetValue(transactionId, out changedModels))
                        UpdateModelStamp(this, changedModels.Distinct().ToArray());
                    var clientId = GetClientId();
                    Collection<Int32> trans;
                    if (runningTrans.TryGetValue(clientId, out trans)) trans.Remove(transactionId);
                    toUpdate.Remove(transactionId);
                    PropagateTransactionEvent(transactionId, false);
                }
            }
        }


        /// <summary>
        /// Checks if a transaction exists
        /// </summary>
        /// <param name="transactionId">The id of the transaction to be checked</param>
        /// <returns>True if exists</returns>
        public bool ExistsTransaction(int transactionId)
        {
            return dataHelper.ExistsTransaction(transactionId);
        }

        /// <summary>
        /// Register an event listener for a single transaction activity
        /// </summary>
        /// <param name="transId">identifier of the transaction</param>
        /// <param name="handler"></param>
        public void RegisterListener(Int32 transId, EventHandler<TransactionEventArgs> handler)
        {
            Collection<EventHandler<TransactionEventArgs>> toInvoke;
            if (!transListeners.TryGetValue(transId, out toInvoke))
                transListeners[transId] = toInvoke = new Collection<EventHandler<TransactionEventArgs>>();
            toInvoke.Add(handler);

        }

        /// <summary>
        /// Register an event listener for the global delegator activity
        /// </summary>
        /// <param name="handler"></param>
        public void RegisterListener(EventHandler<TransactionEventArgs> handler)
        {
            fullListeners.Add(handler);
        }

        #endregion

        #region Queries

        /// <summary>
        /// Executes a query
        /// </summary>
        /// <param name="query">The query to be executed</param>
        /// <returns>The result of the query</returns>
        public Collection<object[]> ExecuteQuery(Query query)
        {
            return dataHelper.ExecuteQuery(this, query);
        }

        /// <summary>
        /// Executes a query
        /// </summary>
        /// <param name="query">The query to be executed</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>The result of the query</returns>
        public Collection<object[]> ExecuteQuery(Query query, Int32 transactionId)
        {
            return dataHelper.ExecuteQuery(this, query, transactionId);
        }

        /// <summary>
        /// Executes an entity query
        /// </summary>
        /// <param name="query">The query to be executed</param>
        /// <returns>The result of the query</returns>
        public Collection<object[]> ExecuteQuery(EntityQuery query)
        {
            return ExecuteQuery(ExpandQuery(query).ToQuery());
        }

        /// <summary>
        /// Executes an entity query
        /// </summary>
        /// <param name="query">The query to be executed</param>
        /// <param name="transactionId">Current transaction's identifier</param>
        /// <returns>The result of the query</returns>
        public Collection<object[]> ExecuteQuery(EntityQuery query, Int32 transactionId)
        {
            return ExecuteQuery(ExpandQuery(query).ToQuery(), transactionId);
        }

        #endregion

        #region Misc

        /// <summary>
        /// Obtains the names of the fields of a constraint
        /// </summary>
        /// <param name="contraint">constraint name</param>
        /// <returns>field names</returns>
        public String[] GetConstraint(String contraint)
        {
            return dataHelper.GetConstraint(contraint);
        }

        /// <summary>
        /// Obtains one value for single entity. The entity must be unique.
        /// </summary>
        /// <param name="query">Query to filter entity</param>
        /// <param name="field">The field desired to obtain its value</param>
        /// <returns>The value of the single entity</returns>
        public object SingleOrDefault(EntityQuery query, string field)
        {
            FieldCollection fields = FindFields(PrepareForSingle(query), new string[] { field });
            // Returns the requested field of the first row, or null when no row matched.
            return fields.Count == 0 ? null : fields[0][0];
        }

        /// <summary>
        /// Obtains one value for single entity. The entity must be unique.
        /// </summary>
        /// <param name="query">Query to filter entity</param>
        /// <param name="field">The field desired to obtain its value</param>
        /// <returns>The value of the single entity</returns>
        public object SingleOrDefault(EntityQuery query, string field, Int32 transactionId)
        {
            FieldCollection fields = FindFields(PrepareForSingle(query), new string[] { field }, transactionId);
            return fields.Count == 0 ? null : fields[0][0];
        }

        /// <summary>
        /// Obtains one value for single entity. The entity must be unique.
        /// </summary>
        /// <param name="query">Query to filter entity</param>
        /// <returns>The value of the single entity</returns>
        public IEntity SingleOrDefault(EntityQuery query)
        {
            EntityCollection values = FindValues(PrepareForSingle(query));
            return values.Count == 0 ? null : values[0];
        }

        /// <summary>
        /// Obtains a single entity as Value. The entity must be unique
        /// </summary>
        /// <param name="query">Query to filter entity</param>
        /// <returns>The entity found</returns>
        public IEntity SingleOrDefault(EntityQuery query, Int32 transactionId)
        {
            EntityCollection values = FindValues(PrepareForSingle(query), transactionId);
            return values.Count == 0 ? null : values[0];
        }

        /// <summary>
        /// The query is cloned after expansion, so setting Limit does not alter the caller's query.
        /// When no order is given, ordering by the identifier makes the single row picked
        /// repeatable between calls.
        /// </summary>
        private EntityQuery PrepareForSingle(EntityQuery query)
        {
            EntityQuery result = ExpandQuery(query).Clone();
            result.Limit = 1;
            if (result.OrderBy.Count == 0)
                result.AddOrderBy(EntityQuery.IdentifierKey);
            return result;
        }

        /// <summary>
        /// Inform the delegator that a datasource maintenance can occurr. Must be called by app or consumer.
        /// </summary>
        public void Maintenance()
        {
            dataHelper.Maintenance(this);
        }

        /// <summary>
        /// The query passed in is changed in place and the same instance is returned. Each
        /// condition whose field has the form "by::of" is replaced by a link to the model whose
        /// relation points back at this model through `by`.
        /// </summary>
        private EntityQuery ExpandQuery(EntityQuery source)
        {
            // Linked queries and set-operation queries are expanded first, so nested conditions
            // are rewritten too.
            foreach(Link link in source.Links){
                ExpandQuery(link.RelatedQuery);
            }
            foreach (Tuple<EntityQuery, SetOp> t in source.SetOps)
            {
                ExpandQuery(t.Item1);
            }
            // The loop walks backwards because matched conditions are removed while iterating.
            for (int i = source.Conditions.Count - 1; i >= 0 ;i--)
            {
                EntityCondition ec = source.Conditions[i];
                // For example, field "Owner::Name" on model Order gives by = "Owner" and of =
                // "Name". The code searches for a model with a relation to Order whose first key
                // map has related field "Owner", then links on that relation with a condition on
                // Name.
                if( ec.Field.Contains( "::" ) ){
                    Int32 index = ec.Field.IndexOf( "::" , 0 , StringComparison.InvariantCulture );
                    String by = ec.Field.Substring( 0 , index );
                    String of = ec.Field.Substring( index + 2 );
                    foreach (EntityModel m in EntityModels)
                    {
                        // Only the first key map of a relation is compared, so a relation with
                        // several key columns is matched by its first pair alone.
                        Relation rel = m.Relation.FirstOrDefault(r => r.RelatedEntity== source.Model && r.KeyMap[0].RelatedFieldName == by );
                        if (rel != null)
                        {
                            source.AddLink(rel.KeyMap[0].RelatedFieldName, rel.KeyMap[0].FieldName, new EntityQuery(m.Name).AddCondition(of, ec.Operator, ec.Value, ec.MatchCase, ec.IgnoreSpecial));
                            source.Conditions.RemoveAt(i);
                            // The first matching model wins. A condition with no matching relation
                            // is left in place unchanged.
                            break;
                        }
                    }
                }
            }
            return source;
        }

        /// <summary>
        /// Returns the delegator name
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Executes a native sql statament
        /// </summary>
        /// <param name="sql">Sql to be executed</param>
        public void ExecuteNative(String sql)
        {
            dataHelper.ExecuteNative(sql);
        }

        /// <summary>
        /// Gets the data source version
        /// </summary>
        /// <returns></returns>
        public string Version()
        {
            return dataHelper.Version();
        }

        /// <summary>
        /// Checks for last call of a transaction with in short
        /// </summary>
        /// <param name="transId"></param>
        /// <returns></returns>
        public DateTimeOffset LastActivity(Int32 transId)
        {
            // Idle-time rollback compares against this value, so it determines which transactions
            // count as stale.
            return dataHelper.LastActivity(transId);
        }

        #endregion

        #region Inner Ops

        internal Boolean Rollback(Guid clientId, int minutes)
        {
            Collection<Int32> ts;
            // The lock on runningTrans covers only the lookup. The per-client list is then locked
            // on its own while it is walked.
            lock (runningTrans)
                if (!runningTrans.TryGetValue(clientId, out ts))
                    return false;
            lock (ts)
            {
                Int32 count = ts.Count;
                Int32 rolledback = 0;
                // Only transactions idle for longer than `minutes` are rolled back. For example,
                // with `minutes` = 30, a transaction last active 45 minutes ago gives 45 > 30 and
                // is rolled back, while one idle for exactly 30 minutes is kept.
                foreach (Int32 id in ts.Where(t => (DateTime.Now - LastActivity(t)).TotalMinutes > minutes).ToList())
                {
                    // Each stale transaction is rolled back directly, leaves the client's list and
                    // its listeners are told it failed. The tracked model names are dropped without
                    // a stamp update.
                    dataHelper.Rollback(id);
                    ts.Remove(id);
                    toUpdate.Remove(id);
                    PropagateTransactionEvent(id, false);
                    rolledback++;
                }
                // The client's entry is dropped and true is returned only when every listed
                // transaction was rolled back and the list was not empty. A partial sweep leaves
                // the entry and returns false.
                if (rolledback == count && count > 0)
                {
                    lock (runningTrans) runningTrans.Remove(clientId);
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Registers callback to receive notification when changes ocurrs.
        /// </summary>
        public DateTime Register()
        {
            // This overload registers nothing and only returns the current time.
            return DateTime.Now;
        }

        /// <summary>
        /// Registers callback to receive notification when changes ocurrs.
        /// </summary>
        /// <param name="call">Callback interface reference</param>
        public DateTime Register(IDelegatorCallback call)
        {
            // Callback lists are static and keyed by delegator name, so delegators with the same
            // name share one list.
            IList<IDelegatorCallback> callList;
            if (!callbacks.TryGetValue(Name, out callList))
                callbacks[Name] = callList = new List<IDelegatorCallback>();
            // Registering the same callback twice has no effect.
            lock (callList)
                if (!callList.Contains(call))
                    callList.Add(call);
            return DateTime.Now;
        }

        #endregion

        #region Procedures

        /// <summary>
        /// Executes a stored procedure SECURITY.DEFINER
        /// </summary>
        /// <param name="procedure">Procedure name</param>
        /// <param name="parameters">Parameters to be passed to proc.</param>
        /// <param name="values">Corrsponding value the the procedure parameters</param>
        /// <param name="ignoreResult">Set to true if the caller don't need to process the result</param>
        /// <param name="transactionId">The transaction in wich the procedure should be run or -1</param>
        /// <returns></returns>
        public DataTable ExecuteProcedure(string procedure, string[] parameters, object[] values, bool ignoreResult = false, int transactionId = -1)
        {
            // A `transactionId` of -1 runs the procedure outside any transaction.
            return dataHelper.ExecuteProcedure(procedure, parameters, values, ignoreResult, transactionId);
        }
        /// <summary>
        /// Gets the under laying table.
        /// </summary>
        /// <param name="table">The table or view name.</param>
        /// <param name="parameters">The parameter names.</param>
        /// <param name="values">The parameter values.</param>
        /// <returns></returns>
        public DataTable GetTable(string table, string[] parameters, object[] values)
        {
            return dataHelper.GetTable(table, parameters, values);
        }

        #endregion

    }
}
