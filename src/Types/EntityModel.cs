using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TalroLia.Util.Types;

namespace TalroLia.Entity.Types
{
    /// <summary>
    /// A model of a delegator: a table, or a view over member models (IsView).
    /// </summary>
    public class EntityModel : INamed
    {
        public NameKeyedCollection<Field> Field { get; set; } = new NameKeyedCollection<Field>();
        public NameKeyedCollection<Relation> Relation { get; set; } = new NameKeyedCollection<Relation>();
        public Collection<string> PrimaryKey { get; set; } = new Collection<string>();
        public bool PrimaryKeySpecified { get; set; }
        public bool IsView { get; set; }
        public ViewDef ViewDef { get; set; }
        public Collection<MemberEntity> MemberEntity { get; set; } = new Collection<MemberEntity>();
        public Collection<ViewLink> ViewLink { get; set; } = new Collection<ViewLink>();
        public Attr Attr { get; set; }
        public Collection<Index> Index { get; set; } = new Collection<Index>();
        public Collection<Unique> Unique { get; set; } = new Collection<Unique>();
        public string Name { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string Version { get; set; }
        public string Copyright { get; set; }
        /// <summary>The model's stamp: when its data last changed.</summary>
        public DateTime LastUpdate { get; set; }
        /// <summary>Shared by every delegator of the group, in no schema of its own.</summary>
        public bool Common { get; set; }
        public bool IsMaterialized { get; set; }
        public bool NeedsId { get; set; }

        /// <summary>
        /// The name of the relation from a model to its "&lt;model&gt;Attr" model.
        /// </summary>
        public static string RelationAttrName(string modelName)
        {
            return modelName + "_" + modelName + "Attr_Rel";
        }

        /// <summary>
        /// Each field of the model with the field type that the type model gives it.
        /// </summary>
        public EntityFieldInfo GetFieldsWithType(FieldTypeModel typeModel)
        {
            var info = new EntityFieldInfo();
            foreach (var f in Field)
                info[f.Name] = typeModel.FieldType.GetValue(f.Type);
            return info;
        }

        /// <summary>
        /// Converts the values of the model's fields, such as text read from a file, to the .NET
        /// type (NetType) of each field's type.
        /// </summary>
        public void ReConvertValues(FieldTypeModel typeModel, Dictionary<string, object> values)
        {
            foreach (var key in values.Keys.ToList())
            {
                if (Field.TryGetValue(key, out var f) && !f.IsArray &&
                    typeModel.FieldType.TryGetValue(f.Type, out var ft))
                    values[key] = ft.ToNetType(values[key]);
            }
        }
    }
}
