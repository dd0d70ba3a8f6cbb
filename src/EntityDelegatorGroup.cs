/*
 * Builds named groups of entity delegators from configuration and keeps them in a static registry
 * that GetGroup, CloneDelegator and GetTransactions read. LoadGroupConfig sets up the data-access
 * helper with a merged field-type model and check lists. It then reads JSON model files into a
 * per-delegator model cache, along with a set of common models that are copied into every cache.
 * Next, CreateAttrModels generates attribute tables and views. Finally, one delegator is created
 * for each registered [name, alias] pair, and its models and type model are published into the
 * static caches on EntityValue. The order matters: models must be loaded before attributes are
 * generated, and both must finish before FinishDelegator reads modelsCache by delegator name.
 */
using TalroLia.Entity.Api.Config;
using TalroLia.Entity.Types;
using TalroLia.Util.Logger;
using TalroLia.Util.Types;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Index = TalroLia.Entity.Types.Index;

namespace TalroLia.Entity.Api
{
    [Serializable]
    public class EntityDelegatorGroup
    {
        /// <summary>
        /// Models shared by the whole group. Each one is also placed in every per-delegator cache,
        /// so additions here are mirrored into modelsCache by AddCommonModel, LoadModel and
        /// CreateAttrModels.
        /// </summary>
        private readonly NameKeyedCollection<EntityModel> commonModels = new();
        protected IDataAccess helper;

        /// <summary>
        /// Pairs of [delegator name, alias] in order of first registration; LoadGroupConfig creates
        /// one delegator for each entry, reading index 0 as the name and index 1 as the alias.
        /// </summary>
        private readonly List<string[]> delegators = new();
        /// <summary>
        /// Keyed by delegator name; each value holds that delegator's own models plus every common
        /// model.
        /// </summary>
        private readonly Dictionary<string, NameKeyedCollection<EntityModel>> modelsCache = new();
        /// <summary>
        /// Process-wide registry keyed by group name. Assigning through the indexer means a later
        /// group with the same name replaces the earlier one.
        /// </summary>
        private static Dictionary<string, EntityDelegatorGroup> groups = new Dictionary<string, EntityDelegatorGroup>();
        /// <summary>
        /// Configures the helper first, because the TypeModel built here is shared by the helper,
        /// the group and every delegator's EntityValue type cache.
        /// </summary>
        public static EntityDelegatorGroup LoadGroupConfig(IEntityGroupConfig config, IDataSourceConfig dsc, IDataAccess dataAccess)
        {
            // A null FieldTypes list in the data source config yields an empty collection, so
            // UpdateTypeModel can still add the defaults.
            var typeModel = new FieldTypeModel
            {
                Name = dsc.Name,
                FieldType = new NameKeyedCollection<FieldType>(dsc.FieldTypes ?? new List<FieldType>()),
            };
            // Field types named in the data source config take precedence over the helper's
            // defaults with the same name.
            UpdateTypeModel(dataAccess, typeModel);
            // The lists are appended to the helper's existing collections rather than replacing
            // them.
            config.PreCheck?.ForEach(dataAccess.PreCheck.Add);
            config.PostCheck?.ForEach(dataAccess.PostCheck.Add);
            // IgnoreOnCheck is semicolon-separated: "a;b" adds "a" and "b". Split keeps empty
            // entries, so "a;;b" also adds an empty string.
            config.IgnoreOnCheck?.Split(new char[] { ';' }).ToList().ForEach(dataAccess.IgnoreOnCheck.Add);
            dataAccess.DataSourceString = config.ConnectionString;
            dataAccess.TypeModel = typeModel;
            // A null IgnoreOnNotify or DisableOnConflict setting becomes an empty list, so later
            // reads need no null check.
            var newGroup = new EntityDelegatorGroup(config.Name)
            {
                UseId = config.UseId,
                IgnoreOnNotify = config.IgnoreOnNotify?.Split(new char[] { ';' }).ToList() ?? new List<string>(),
                DisableOnConflict = config.DisableOnConflict?.Split(new char[] { ';' }).ToList() ?? new List<string>(),
                helper = dataAccess,
                TypeModel = typeModel,
            };
            // Each model file is loaded in turn; LoadModel fills modelsCache and appends to
            // delegators.
            config.Models.ForEach(newGroup.LoadModel);
            // Stamps every model already in the caches with the load time. A common model sits in
            // several caches and is simply stamped more than once; attribute models generated next
            // set their own time.
            newGroup.modelsCache.Select((kv) => kv.Value).SelectMany((kv) => kv).ToList().ForEach((em) => { em.LastUpdate = DateTime.Now; });
            // Must run before the delegators are created, so that the generated Attr and AttrView
            // models are part of the caches handed to them.
            newGroup.CreateAttrModels();
            newGroup.delegators.ForEach((d) => {
                // FinishDelegator then looks the new delegator up by d[0] and attaches the cache
                // stored under that same name.
                EntityDelegator.CreateDelegator(newGroup, newGroup.helper, d[0], d[1], newGroup.UseId);
                newGroup.FinishDelegator(d[0]);
            });
            // The group becomes reachable through GetGroup only here, after all of its delegators
            // have been finished.
            groups[newGroup.Name] = newGroup;
            return newGroup;
        }
        /// <summary>
        /// Adds each default field type from the helper whose name is not already present. If the
        /// config defines "id" and the defaults are "id" and "integer", only "integer" is added. A
        /// null default model or a null FieldType list changes nothing.
        /// </summary>
        private static void UpdateTypeModel(IDataAccess dataAccess, FieldTypeModel typeModel)
        {
            var dataAccessTypeModel = dataAccess.GetDefaultTypeModel();
            if (dataAccessTypeModel?.FieldType != null)
            {
                foreach (var ft in dataAccessTypeModel.FieldType)
                {
                    if (!typeModel.FieldType.Contains(ft.Name))
                        typeModel.FieldType.Add(ft);
                }
            }
        }

        /// <summary>
        /// Used for clones, which have no cache of their own: the delegator and EntityValue receive
        /// the cache registered under source. The indexer throws KeyNotFoundException if source is
        /// not a key.
        /// </summary>
        private void FinishDelegator(string delegatorName, string source)
        {
            EntityDelegator.GetDelegator(delegatorName).EntityModels = modelsCache[source];
            // The static caches are created lazily and keyed by delegator name, so a clone gets
            // its own entries even though it points to its origin's models.
            EntityValue.ModelsCache ??= new Dictionary<string, NameKeyedCollection<EntityModel>>();
            EntityValue.ModelsCache[delegatorName] = modelsCache[source];
            EntityValue.TypesCache ??= new();
            EntityValue.TypesCache[delegatorName] = TypeModel;
        }
        /// <summary>
        /// Used for delegators whose name is itself a key of modelsCache.
        /// </summary>
        private void FinishDelegator(string delegatorName)
        {
            EntityDelegator.GetDelegator(delegatorName).EntityModels = modelsCache[delegatorName];
            EntityValue.ModelsCache ??= new Dictionary<string, NameKeyedCollection<EntityModel>>();
            EntityValue.ModelsCache[delegatorName] = modelsCache[delegatorName];
            EntityValue.TypesCache ??= new();
            EntityValue.TypesCache[delegatorName] = TypeModel;
        }
        /// <summary>
        /// Derives the clone's name from origin and alias. For origin "Sales" and alias "EU" it
        /// checks "Sales [EU]" and does nothing if that name already exists; it also does nothing
        /// if Clone returns null.
        /// </summary>
        public static void CloneDelegator(string origin, string alias)
        {
            if (EntityDelegator.Delegators.Contains(origin + " [" + alias + "]")) return;
            var newDelegator = EntityDelegator.Clone(origin, alias);
            if (newDelegator == null) return;
            // The owning group is found through the clone's Group value; GetGroup throws if that
            // group was never registered.
            var group = GetGroup(newDelegator.Group);
            group.FinishDelegator(newDelegator.Name, origin);
        }
        /// <summary>
        /// Only the name is set here; LoadGroupConfig assigns the helper, the flags and the
        /// TypeModel through an object initializer.
        /// </summary>
        internal EntityDelegatorGroup(string name)
        {
            Name = name;
        }
        internal IList<string> IgnoreOnNotify { get; set; }
        internal IList<string> DisableOnConflict { get; set; }
        /// <summary>
        /// Selects between two attribute schemas: with ids, tables link by id and parentId; without
        /// them, tables copy the parent's key fields and link on those.
        /// </summary>
        internal bool UseId { get; set; }
        /// <summary>
        /// Works in two passes. Common models with an Attr are handled first, and their type Attr
        /// models are collected in sharedAttrs. Then each cache gets attribute models for its own
        /// non-common models. Finally, every shared model is made common and written into every
        /// cache.
        /// </summary>
        private void CreateAttrModels()
        {
            NameKeyedCollection<EntityModel> sharedAttrs = new NameKeyedCollection<EntityModel>();
            // A common model's type entity must also be common; otherwise an error is logged and
            // the model gets no attribute tables.
            foreach (EntityModel attrModel in this.commonModels.Where(model => model.Attr != null))
            {
                if (this.commonModels.Contains(attrModel.Attr.TypeEntity))
                {
                    CreateAttr(attrModel, sharedAttrs, this.UseId);
                    // Common models of one type entity share its type Attr model, built once.
                    if (!sharedAttrs.Contains(attrModel.Attr.TypeEntity + "Attr"))
                        CreateTypeAttr(attrModel, this.commonModels[attrModel.Attr.TypeEntity], sharedAttrs, this.UseId);
                    CreateAttrView(attrModel, this.commonModels[attrModel.Attr.TypeEntity], sharedAttrs, this.UseId);
                }
                else
                    Log.Error(new Exception("Model " + attrModel.Name + "in common without attr in common"));
            }
            foreach (NameKeyedCollection<EntityModel> attrCache in this.modelsCache.Values)
            {
                //add attrs only if typeEntity is in the same modelCache
                Collection<EntityModel> typeAttrCache = new Collection<EntityModel>();
                // Common models are skipped here because the first pass already generated their
                // tables.
                foreach (EntityModel attrModel in attrCache.Where(model => model.Attr != null && !this.commonModels.Contains(model.Name)))
                {
                    CreateAttr(attrModel, typeAttrCache, this.UseId);
                    // If the type entity is common, its type Attr model goes into the shared set,
                    // built only once. Otherwise it is built in this cache only. The attrCache
                    // indexer requires the type entity to be in the same cache.
                    if (this.commonModels.Contains(attrModel.Attr.TypeEntity))
                    {
                        EntityModel em = this.commonModels[attrModel.Attr.TypeEntity];
                        if (!sharedAttrs.Contains(em.Name + "Attr"))
                            CreateTypeAttr(attrModel, em, sharedAttrs, this.UseId);
                    }
                    else
                        CreateTypeAttr(attrModel, attrCache[attrModel.Attr.TypeEntity], typeAttrCache, this.UseId);
                    // This lookup also works for a common type entity, because LoadModel and
                    // AddCommonModel copy common models into every cache.
                    CreateAttrView(attrModel, attrCache[attrModel.Attr.TypeEntity], typeAttrCache, this.UseId);
                }
                // The generated models are gathered in typeAttrCache and added only after the
                // loop, so attrCache is not changed while its Where query is still being
                // enumerated.
                foreach (EntityModel attr in typeAttrCache)
                    attrCache.Add(attr);
            }
            // Remove followed by Add replaces any same-named model, so each cache and commonModels
            // end up holding exactly one copy of every shared attribute model.
            foreach (EntityModel attr in sharedAttrs)
            {

                attr.Common = true;
                this.commonModels.Remove(attr.Name);
                this.commonModels.Add(attr);
                foreach (NameKeyedCollection<EntityModel> attrCache in this.modelsCache.Values)
                {
                    attrCache.Remove(attr.Name);
                    attrCache.Add(attr);
                }
            }

        }

        /// <summary>
        /// Builds a view for the model. For model "Product" with type entity "Category",
        /// "ProductAttrView" joins Product as m, inner-joins CategoryAttr as type, and left-joins
        /// ProductAttr as attr. The left join keeps every attribute defined for the type, even one
        /// with no value yet.
        /// </summary>
        private void CreateAttrView(EntityModel model, EntityModel typeModel, ICollection<EntityModel> attrCache, bool useId)
        {
            EntityModel viewModel = new EntityModel
            {
                Name = model.Name + "AttrView",
                Index = new Collection<Index>(),
                LastUpdate = DateTime.Now,
                IsView = true,
                Field = new NameKeyedCollection<Field>
                {
                    new Field
                    {
                        // Follows CreateTypeAttr, which names the type Attr key "id" with ids and
                        // "attrId" without.
                        Name = useId ? "type.id" : "type.attrId" ,
                        Type = "id"
                    },
                    new Field
                    {
                        Name = "type.attrName" ,
                        Type = "longname"
                    },
                    new Field
                    {
                        Name = "type.orderIndex" ,
                        Type = "integer"
                    },
                    new Field
                    {
                        Name ="attr.attrValue" ,
                        Type = "description"
                    },
                    new Field
                    {
                        Name = "m." + (useId?"id":EntityQuery.IdentifierKey),
                        Type = "id"
                    }
                },
                MemberEntity = new Collection<MemberEntity>
                {
                    new MemberEntity
                    {
                        // The order of the members matters: the code below adds join keys to
                        // MemberEntity[1] (type) and MemberEntity[2] (attr) by position.
                        Alias = "m",
                        Name = model.Name,
                        Join = MemberEntityJoin.None
                    },
                    new MemberEntity
                    {
                        Alias = "type",
                        Name =typeModel.Name+"Attr",
                        Join = MemberEntityJoin.InnerJoin,
                        KeyMap= new Collection<KeyMap>()
                    },
                    new MemberEntity
                    {
                        Alias = "attr",
                        Name=model.Name+"Attr",
                        Join=MemberEntityJoin.LeftJoin,
                        Mutable = true,
                        KeyMap = new Collection<KeyMap>
                        {
                            new KeyMap(useId?"type.id":"type.attrId","attr.attrId"),
                        }
                }
                }

            };
            // The type side is joined on the parent key fields of the relation named by
            // TypeEntityRelation, matched to type.parentId (with ids) or to the same key fields of
            // the type Attr model. That relation must exist on the type model.
            foreach (KeyMap km in typeModel.Relation[model.Attr.TypeEntityRelation].KeyMap)
            {
                // Example: a relation KeyMap with FieldName "code" and RelatedFieldName
                // "categoryCode" joins m.categoryCode to type.code without ids, or to
                // type.parentId with ids.
                viewModel.MemberEntity[1].KeyMap.Add(new KeyMap { FieldName = "m." + km.RelatedFieldName, RelatedFieldName = useId ? "type.parentId" : "type." + km.FieldName });
            }
            if (useId)
            {
                // With ids, a value row belongs to a model row through attr.parentId.
                viewModel.MemberEntity[2].KeyMap.Add(new KeyMap { FieldName = "m." + "id", RelatedFieldName = "attr.parentId" });
            }
            else
            {
                // Without ids, the key fields listed in model.Attr.Field join m to attr under the
                // same names.
                foreach (string s in model.Attr.Field)
                {
                    viewModel.MemberEntity[2].KeyMap.Add(new KeyMap { FieldName = "m." + s, RelatedFieldName = "attr." + s });
                }
            }
            attrCache.Add(viewModel);
        }

        /// <summary>
        /// Builds "&lt;type&gt;Attr", the list of attribute names defined for a type entity, with
        /// orderIndex giving their order. It adds a cascading relation from the type model to that
        /// list, and a relation from the list to the model's value table.
        /// </summary>
        private static void CreateTypeAttr(EntityModel model, EntityModel typeModel, ICollection<EntityModel> attrCache, bool useId)
        {
            EntityModel attr = new()
            {
                Name = typeModel.Name + "Attr",
                Index = new Collection<Index>(),
                LastUpdate = DateTime.Now,
                PrimaryKey = new Collection<string>() { useId ? "id" : "attrName" },
                Field =
                [
                    new()
                    {
                        Name = useId ? "id" : "attrId",
                        Type = "idauto",
                        Unique = true,
                    },
                    new()
                    {
                        Name = "attrName",
                        Type = "longname"
                    },
                    new()
                    {
                        Name = "orderIndex",
                        Type = "integer"
                    }
                ]
            };
            // Named through EntityModel.RelationAttrName, the same helper CreateAttr uses for its
            // relation.
            Relation typeRel = new()
            {
                CascadeDelete = true,
                CascadeUpdate = true,
                RelatedEntity = typeModel.Name + "Attr",
                Name = EntityModel.RelationAttrName(typeModel.Name),
                Type = RelationType.FromMany,
                KeyMap = new Collection<KeyMap>()
            };
            if (useId)
            {
                // With ids, a list row points to its type row through parentId, which is placed
                // first among the fields.
                attr.Field.Insert(0, new Field() { Name = "parentId", Type = "id" });
                typeRel.KeyMap.Add(new KeyMap() { FieldName = "id", RelatedFieldName = "parentId" });
            }
            else
            {
                // Copies each parent key field with the same name and type. typeModel.Field must
                // contain every FieldName of the relation, or the indexer fails.
                foreach (KeyMap sourceKeymap in typeModel.Relation[model.Attr.TypeEntityRelation].KeyMap)
                {
                    typeRel.KeyMap.Add(new KeyMap() { FieldName = sourceKeymap.FieldName, RelatedFieldName = sourceKeymap.FieldName });
                    attr.Field.Add(new Field() { Name = sourceKeymap.FieldName, Type = typeModel.Field[sourceKeymap.FieldName].Type });
                    attr.PrimaryKey.Add(sourceKeymap.FieldName);//make sure we have the same primary keys as their parent
                }
            }
            // Replaces any relation with the same name, so a type shared by several models keeps a
            // single relation.
            typeModel.Relation.Remove(typeRel.Name);
            typeModel.Relation.Add(typeRel);
            // Deleting an entry from the name list also deletes the values stored under its attrId
            // in the model's value table.
            Relation attrRel = new Relation()
            {
                RelatedEntity = model.Name + "Attr",
                CascadeDelete = true,
                Type = RelationType.FromMany,
                KeyMap = new Collection<KeyMap> { new KeyMap() { FieldName = useId ? "id" : "attrId", RelatedFieldName = "attrId" } },
                Name = attr.Name + "_" + model.Name + "Attr_Rel"
            };
            attr.Relation = new NameKeyedCollection<Relation>
            {
                attrRel
            };
            attrCache.Add(attr);
        }
        /// <summary>
        /// Builds "&lt;model&gt;Attr", the value table holding one attrValue per attribute and
        /// parent row, and a cascading relation to it from the model.
        /// </summary>
        private static void CreateAttr(EntityModel model, ICollection<EntityModel> attrCache, bool useId)
        {
            EntityModel attr = new EntityModel
            {
                Name = model.Name + "Attr",
                Field = new NameKeyedCollection<Field>
                {
                    new Field
                    {
                        Name = "attrId",
                        Type = "id"
                    },
                    new Field
                    {
                        Name = "attrValue",
                        NotNull = true,
                        Type = "description"
                    }
                },
                Relation = new NameKeyedCollection<Relation>(),
                PrimaryKey = new Collection<string> { useId ? "id" : "attrId" },
                Index = new Collection<Index>(),
                LastUpdate = DateTime.Now
            };
            Relation infoRel = new Relation()
            {
                RelatedEntity = attr.Name,
                Name = EntityModel.RelationAttrName(model.Name),
                CascadeDelete = true,
                CascadeUpdate = true,
                Type = RelationType.FromMany,
                KeyMap = new Collection<KeyMap>()
            };
            if (useId)
            {
                attr.Field.Insert(0, new Field() { Name = "parentId", Type = "id" });
                // The two inserts at position 0 leave the fields in the order id, parentId,
                // attrId, attrValue.
                attr.Field.Insert(0, new Field() { Name = "id", Type = "idauto" });
                infoRel.KeyMap.Add(new KeyMap { FieldName = "id", RelatedFieldName = "parentId" });
            }
            else
            {
                // For Attr.Field ["code"], the table gains the field "code" with the model's type
                // for it, its primary key becomes attrId plus code, and the relation maps code to
                // code.
                foreach (string fieldName in model.Attr.Field)
                {
                    infoRel.KeyMap.Add(new KeyMap { FieldName = fieldName, RelatedFieldName = fieldName });
                    attr.Field.Add(new Field { Name = fieldName, Type = model.Field[fieldName].Type});
                    attr.PrimaryKey.Add(fieldName);//make sure we have the same primary keys as their parent
                }
            }
            // Replaces an earlier relation of the same name instead of adding a duplicate.
            model.Relation.Remove(infoRel.Name);
            model.Relation.Add(infoRel);
            attrCache.Add(attr);
        }

        /// <summary>
        /// Key under which LoadGroupConfig stores the group in the static registry.
        /// </summary>
        internal string Name
        {
            get;
            set;
        }

        /// <summary>
        /// One instance is shared by the helper and by every delegator entry in
        /// EntityValue.TypesCache.
        /// </summary>
        internal FieldTypeModel TypeModel { get; set; }

        // Generic JSON deserialization method
        // Falls back to the .json variant of the path when the given file does not exist
        private static T DeserializeJson<T>(string file)
        {
            // If file doesn't exist, try to find .json variant
            string filePath = file;
            if (!File.Exists(filePath))
            {
                string jsonPath = Path.ChangeExtension(file, ".json");
                if (File.Exists(jsonPath))
                {
                    filePath = jsonPath;
                }
                else if (!File.Exists(file))
                {
                    // The message names both the given path and the .json path that was also
                    // tried.
                    throw new FileNotFoundException($"Model file not found: {file} (also tried: {jsonPath})");
                }
            }

            // Read and deserialize JSON using source-generated context for AOT compatibility
            string json = File.ReadAllText(filePath);
            // T must be a type that the source-generated EntityModelJsonContext knows.
            var typeInfo = (JsonTypeInfo<T>)EntityModelJsonContext.Default.GetTypeInfo(typeof(T));
            // JSON whose content is "null" produces null, which both callers check for.
            return JsonSerializer.Deserialize<T>(json, typeInfo);
        }

        // JSON-based model loading (for .json files)
        public void LoadModel(EntityGroupModelConfig config)
        {
            // Reads one file of delegator entries and merges them into this group, applying the
            // name and alias mappings from the config.
            var entityModelDelegator = DeserializeJson<NameKeyedCollection<EntityModelDelegator>>(config.Path);
            if (entityModelDelegator == null) return;

            foreach (EntityModelDelegator em in entityModelDelegator)
            {
                // The first mapping whose Source equals the entry's name is used. Name and Alias
                // fall back to the entry's own values independently. An entry "Core" with a
                // mapping Source "Core", Name "Main" loads into delegator "Main".
                string delegatorName = config.Mappings?.FirstOrDefault(m => m.Source == em.Name)?.Name ?? em.Name;
                string delegatorAlias = config.Mappings?.FirstOrDefault(m => m.Source == em.Name)?.Alias ?? em.Alias;

                // An entry with a blank or whitespace-only name contributes common models.
                if (string.IsNullOrWhiteSpace(delegatorName))
                {
                    em.Models.ForEach(AddCommonModel);
                }
                else
                {
                    // A name seen for the first time registers a delegator. Later entries, even
                    // from other files, merge into the same cache without adding a second pair.
                    if (!modelsCache.TryGetValue(delegatorName, out NameKeyedCollection<EntityModel> models))
                    {
                        modelsCache[delegatorName] = models = new NameKeyedCollection<EntityModel>();
                        delegators.Add([delegatorName, delegatorAlias]);
                    }
                    em.Models.ForEach(models.Add);
                }
            }

            //Add commonModel to other models
            foreach (EntityModel model in this.commonModels)
            {
                // Also covers caches created after a common model was added, including common
                // models loaded from earlier files.
                foreach (NameKeyedCollection<EntityModel> cache in this.modelsCache.Values.Where((cache) => !cache.Contains(model.Name)))
                {
                    cache.Add(model);
                }
            }
        }

        /// <summary>
        /// Does nothing when the name belongs to a common model or the delegator has no cache.
        /// </summary>
        public void AddModel(EntityModel model, string delegator)
        {
            if (this.commonModels.Contains(model.Name)) return;
            if (this.modelsCache.TryGetValue(delegator, out NameKeyedCollection<EntityModel> cache))
            {
                cache.Add(model);
            }
        }

        /// <summary>
        /// A common model with that name is matched first, whatever delegator is given.
        /// </summary>
        public void RemoveModel(string delegator, string modelName)
        {
            if (this.commonModels.Keys.Contains(modelName))
            {
                this.commonModels.Remove(modelName);
            }
            else if (this.modelsCache.TryGetValue(delegator, out NameKeyedCollection<EntityModel> cache) && cache.Keys.Contains(modelName))
            {
                cache.Remove(modelName);
            }
        }

        /// <summary>
        /// Replaces the model by name, in commonModels if it is common or in the delegator's cache
        /// otherwise. If the name is absent, Remove does nothing and the model is simply added. An
        /// unknown delegator leaves cache null, and the method returns.
        /// </summary>
        public void UpdateModel(EntityModel model, string delegator)
        {
            NameKeyedCollection<EntityModel> cache;
            if (this.commonModels.Keys.Contains(model.Name))
            {
                cache = this.commonModels;
            }
            else
            {
                this.modelsCache.TryGetValue(delegator, out cache);
            }
            if (cache == null) return;
            cache.Remove(model.Name);
            cache.Add(model);
        }

        /// <summary>
        /// A duplicate name is ignored. The model is copied into every existing cache; caches
        /// created later receive it through RegisterDelegator or the final loop of LoadModel.
        /// </summary>
        public void AddCommonModel(EntityModel model)
        {
            if (this.commonModels.Contains(model.Name)) return;
            model.Common = true;
            this.commonModels.Add(model);
            foreach (NameKeyedCollection<EntityModel> cache in this.modelsCache.Values)
            {
                cache.Add(model);
            }
        }

        /// <summary>
        /// Starts a fresh cache that holds only the common models, replacing any existing cache of
        /// that name. The pair is appended to delegators even if the name is already listed.
        /// </summary>
        public void RegisterDelegator(string delegatorName, string alias)
        {
            NameKeyedCollection<EntityModel> models;
            this.modelsCache[delegatorName] = models = [];
            foreach (EntityModel model in commonModels)
            {
                models.Add(model);
            }

            delegators.Add([delegatorName, alias]);
        }

        /// <summary>
        /// Loads a single file with no name mappings. Errors are logged and rethrown.
        /// </summary>
        public static void Deserialize(string file, ref EntityDelegatorGroup newGroup)
        {
            try
            {
                var entityModelDelegator = DeserializeJson<NameKeyedCollection<EntityModelDelegator>>(file);
                if (entityModelDelegator != null)
                {
                    EntityModelDelegator commonDelegator = null;
                    foreach (EntityModelDelegator eMD in entityModelDelegator)
                    {
                        // Only a name equal to string.Empty marks the common entry; if there are
                        // several, the last one wins. Unlike LoadModel, a whitespace-only name
                        // here becomes a delegator.
                        if (eMD.Name == string.Empty)
                            commonDelegator = eMD;
                        else
                        {
                            // Replaces any existing cache for that name, and appends another
                            // [name, alias] pair.
                            newGroup.modelsCache[eMD.Name] = new NameKeyedCollection<EntityModel>(eMD.Models);
                            newGroup.delegators.Add([eMD.Name, eMD.Alias]);
                        }
                    }
                    // Common models are added after all named caches exist, so AddCommonModel
                    // copies them into each one.
                    if (commonDelegator != null)
                    {
                        foreach (EntityModel model in commonDelegator.Models)
                        {
                            newGroup.AddCommonModel(model);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        public static EntityDelegatorGroup GetGroup(string groupName)
        {
            // The dictionary indexer throws KeyNotFoundException for a name that LoadGroupConfig
            // has not registered.
            return groups[groupName];
        }

        public static List<Tuple<int, string, DateTimeOffset, string>> GetTransactions()
        {
            List<Tuple<int, string, DateTimeOffset, string>> transactions = new();
            foreach (var kvp in groups)
            {
                // Each helper tuple is widened by inserting the group name second: (Item1, group
                // name, Item2, Item3).
                transactions.AddRange(kvp.Value.helper.GetTransactions().Select((t) => new Tuple<int, string, DateTimeOffset, string>(t.Item1, kvp.Value.Name, t.Item2, t.Item3)).ToList());
            }
            return transactions;
        }
    }
}
