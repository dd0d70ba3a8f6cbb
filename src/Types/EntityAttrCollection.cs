using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TalroLia.Util.Types;

namespace TalroLia.Entity.Types
{
    /// <summary>
    /// The attributes of one entity (Id) of a model with "attr": every attribute name that its
    /// type entity defines, in order, with the entity's value for it (empty when it has none).
    /// </summary>
    public class EntityAttrCollection : IIdentified, IEnumerable<KeyValuePair<string, string>>
    {
        private sealed class Attribute
        {
            public Guid AttrId;
            public string Name;
            public string Value;
            public object Identifier;
            public bool Dirty;
        }

        private readonly List<Attribute> items = new List<Attribute>();

        public EntityAttrCollection(string modelName, Guid id, bool readOnly)
        {
            ModelName = modelName;
            Id = id;
            IsReadOnly = readOnly;
        }

        public string ModelName { get; }

        /// <summary>The identifier of the entity that the attributes belong to.</summary>
        public Guid Id { get; }

        /// <summary>True for a collection that belongs to no stored entity.</summary>
        public bool IsReadOnly { get; }

        public int Count => items.Count;

        /// <summary>The value of an attribute, or null for a name that the type does not define.</summary>
        public string this[string attrName] => items.FirstOrDefault(i => i.Name == attrName)?.Value;

        /// <summary>
        /// Adds an attribute as read from the data source; identifier is the key of its
        /// "&lt;model&gt;Attr" row, null when the entity has no value for it.
        /// </summary>
        internal void Add(Guid attrId, string name, string value, object identifier)
        {
            items.Add(new Attribute { AttrId = attrId, Name = name, Value = value ?? string.Empty, Identifier = identifier });
        }

        public void SetAttrValue(string attrName, string value)
        {
            var item = items.FirstOrDefault(i => i.Name == attrName)
                       ?? throw new KeyNotFoundException("Attribute not found: " + attrName);
            item.Value = value ?? string.Empty;
            item.Dirty = true;
        }

        /// <summary>
        /// Stores the changed values as rows of "&lt;model&gt;Attr": a new value inserts a row with the
        /// entity's key fields, a changed one updates its row and an empty one removes it.
        /// </summary>
        public void StoreAll(IEntityDelegator del)
        {
            var entities = MakeEntities(del, () => del.FindById(ModelName, Id));
            if (entities != null) del.StoreAll(entities);
            Stored(entities);
        }

        public void StoreAll(IEntityDelegator del, int transactionId)
        {
            var entities = MakeEntities(del, () => del.FindById(ModelName, Id, transactionId));
            if (entities != null) del.StoreAll(entities, transactionId);
            Stored(entities);
        }

        private EntityCollection MakeEntities(IEntityDelegator del, Func<IEntity> parent)
        {
            if (!items.Any(i => i.Dirty)) return null;
            var model = del.EntityModels[ModelName];
            var owner = del.UseId ? null : parent();
            var entities = new EntityCollection(ModelName + "Attr");
            foreach (var item in items.Where(i => i.Dirty))
            {
                var values = new Dictionary<string, object> { ["attrId"] = item.AttrId, ["attrValue"] = item.Value };
                if (del.UseId)
                    values["parentId"] = Id;
                else
                    foreach (var f in model.Attr.Field) values[f] = owner?[f];
                if (item.Identifier != null)
                    values[del.UseId ? "id" : EntityQuery.IdentifierKey] = item.Identifier;
                var entity = del.MakeEntityValue(entities.ModelName, values);
                entity.IsCreated = item.Identifier != null;
                entities.Add(entity);
            }
            return entities;
        }

        private void Stored(EntityCollection entities)
        {
            if (entities == null) return;
            var stored = items.Where(i => i.Dirty).ToList();
            for (var i = 0; i < stored.Count; i++)
            {
                stored[i].Dirty = false;
                stored[i].Identifier = string.IsNullOrWhiteSpace(stored[i].Value) ? null : entities[i].EntityID;
            }
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return items.Select(i => new KeyValuePair<string, string>(i.Name, i.Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
