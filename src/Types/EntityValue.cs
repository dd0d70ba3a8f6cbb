using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TalroLia.Util.Types;

namespace TalroLia.Entity.Types
{
    /// <summary>
    /// An entity of a model: its values by field name, and its identifier (EntityID).
    /// </summary>
    public interface IEntity
    {
        string ModelName { get; }
        Guid EntityID { get; }
        bool IsCreated { get; set; }
        bool IsDirty { get; set; }
        object this[string field] { get; set; }
        bool TryGetGuid(string field, out Guid value);
        void Reload(IEntityDelegator del);
        void Reload(IEntityDelegator del, int transactionId);
    }

    /// <summary>
    /// Values are found by field name in any case. EntityID is the value under the delegator's
    /// identifier key: "id" for a group that uses ids, EntityQuery.IdentifierKey otherwise.
    /// </summary>
    public class EntityValue : IEntity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly string identifierKey;

        /// <summary>The models of each delegator, by delegator name.</summary>
        public static Dictionary<string, NameKeyedCollection<EntityModel>> ModelsCache { get; set; }

        /// <summary>The field types of each delegator, by delegator name.</summary>
        public static Dictionary<string, FieldTypeModel> TypesCache { get; set; }

        public EntityValue(string modelName, string identifierKey)
        {
            ModelName = modelName;
            this.identifierKey = identifierKey;
        }

        public string ModelName { get; }

        public Guid EntityID => TryGetGuid(identifierKey, out var id) ? id : Guid.Empty;

        public bool IsCreated { get; set; }

        public bool IsDirty { get; set; }

        public object this[string field]
        {
            get => values.TryGetValue(field, out var v) ? v : null;
            set
            {
                values[field] = value;
                IsDirty = true;
            }
        }

        public bool TryGetGuid(string field, out Guid value)
        {
            switch (this[field])
            {
                case Guid g:
                    value = g;
                    return true;
                case string s:
                    return Guid.TryParse(s, out value);
                default:
                    value = Guid.Empty;
                    return false;
            }
        }

        public void Reload(IEntityDelegator del)
        {
            Load(del.Reload(ModelName, EntityID));
        }

        public void Reload(IEntityDelegator del, int transactionId)
        {
            Load(del.Reload(ModelName, EntityID, transactionId));
        }

        private void Load(IEntity fresh)
        {
            if (fresh is not EntityValue ev) return;
            values.Clear();
            foreach (var kv in ev.values) values[kv.Key] = kv.Value;
            IsCreated = true;
            IsDirty = false;
        }

        /// <summary>
        /// A new entity of the model with the given values. Fields of an Auto type with no value
        /// get a new one, and so does the identifier.
        /// </summary>
        public static EntityValue MakeEntityValue(IEntityDelegator del, EntityModel model, Dictionary<string, object> fields)
        {
            var ev = new EntityValue(model.Name, del.UseId ? "id" : EntityQuery.IdentifierKey);
            if (fields != null)
                foreach (var kv in fields) ev.values[kv.Key] = kv.Value;
            foreach (var f in model.Field)
                if (ev[f.Name] == null && del.FieldTypeModel.FieldType.TryGetValue(f.Type ?? string.Empty, out var ft) && ft.Auto)
                    ev.values[f.Name] = ft.NewValue();
            if (!ev.TryGetGuid(ev.identifierKey, out _))
                ev.values[ev.identifierKey] = Guid.NewGuid();
            ev.IsDirty = true;
            return ev;
        }

        /// <summary>
        /// An entity read from the data source, with the values of one row.
        /// </summary>
        internal static EntityValue FromRow(IEntityDelegator del, string modelName, IEnumerable<KeyValuePair<string, object>> row)
        {
            var ev = new EntityValue(modelName, del.UseId ? "id" : EntityQuery.IdentifierKey);
            foreach (var kv in row) ev.values[kv.Key] = kv.Value;
            ev.IsCreated = true;
            return ev;
        }
    }

    /// <summary>
    /// Entities of one model, as a query or a caller gathered them.
    /// </summary>
    public class EntityCollection : Collection<IEntity>
    {
        public EntityCollection(string modelName)
        {
            ModelName = modelName;
        }

        public string ModelName { get; }

        /// <summary>The query that found the entities, if a query did.</summary>
        public EntityQuery Query { get; set; }
    }

    /// <summary>
    /// Rows of field values, in the order of the fields asked for.
    /// </summary>
    public class FieldCollection : Collection<object[]>
    {
        public void Load(IEnumerable<object[]> rows)
        {
            foreach (var row in rows) Add(row);
        }
    }
}
