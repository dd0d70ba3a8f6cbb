using System.Collections.Generic;
using System.Collections.ObjectModel;
using TalroLia.Util.Types;

namespace TalroLia.Entity.Types
{
    /// <summary>
    /// One entry of a model file: the delegator that the models belong to (an empty name holds
    /// the common models) and the schema alias it works on.
    /// </summary>
    public class EntityModelDelegator : INamed
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public List<EntityModel> Models { get; set; } = new List<EntityModel>();
    }

    /// <summary>
    /// A column of a model. Type names a FieldType of the delegator's type model.
    /// </summary>
    public class Field : INamed
    {
        public string Name { get; set; }
        public string Type { get; set; }
        /// <summary>SQL that computes the column of a view, one text for each SqlBuilder type.</summary>
        public SQL[] Formula { get; set; }
        public bool NotNull { get; set; }
        public bool AutoIncrement { get; set; }
        public bool IsArray { get; set; }
        /// <summary>The column's SQL default.</summary>
        public string Default { get; set; }
        /// <summary>The aggregate function (Name) over member fields (Field) of a view column.</summary>
        public Expr Aggregate { get; set; }
        /// <summary>A display format (Name) over other fields (Field).</summary>
        public Expr Format { get; set; }
        public bool Unique { get; set; }
    }

    /// <summary>
    /// A relation from this model (KeyMap FieldName) to RelatedEntity (KeyMap RelatedFieldName).
    /// </summary>
    public class Relation : INamed
    {
        public string Name { get; set; }
        public RelationType Type { get; set; }
        public string RelatedEntity { get; set; }
        public Collection<KeyMap> KeyMap { get; set; } = new Collection<KeyMap>();
        public bool CascadeDelete { get; set; }
        public bool CascadeUpdate { get; set; }
        public bool CascadeSetNull { get; set; }
    }

    /// <summary>
    /// From* relations are kept by the related entity, which refers to this model; To*
    /// relations are kept by this model, which refers to the related entity.
    /// </summary>
    public enum RelationType
    {
        ToOne,
        ToMany,
        FromOne,
        FromMany
    }

    public class KeyMap
    {
        public KeyMap()
        {
        }

        public KeyMap(string fieldName, string relatedFieldName)
        {
            FieldName = fieldName;
            RelatedFieldName = relatedFieldName;
        }

        public string FieldName { get; set; }
        public string RelatedFieldName { get; set; }
        public bool RelatedFieldNameSpecified { get; set; }
    }

    /// <summary>
    /// A model that a view reads, under Alias, joined by KeyMap on the members before it.
    /// Writes through the view go to its Mutable members.
    /// </summary>
    public class MemberEntity
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public Collection<KeyMap> KeyMap { get; set; } = new Collection<KeyMap>();
        /// <summary>A condition on the member's rows, one text for each SqlBuilder type.</summary>
        public SQL[] Filter { get; set; }
        public bool Mutable { get; set; }
        public MemberEntityJoin Join { get; set; }
    }

    public enum MemberEntityJoin
    {
        None,
        InnerJoin,
        LeftJoin,
        LeftOuter,
        LeftInner,
        RightOuter,
        RightInner,
        FullOuter
    }

    public class ViewLink
    {
        public Collection<KeyMap> KeyMap { get; set; } = new Collection<KeyMap>();
        public string Alias { get; set; }
        public string RelatedAlias { get; set; }
        public ViewLinkJoin Join { get; set; }
    }

    public enum ViewLinkJoin
    {
        Inner,
        LeftOuter,
        RightOuter,
        FullOuter
    }

    public class Index
    {
        public Collection<string> Field { get; set; } = new Collection<string>();
        public string Name { get; set; }
    }

    public class Unique
    {
        public Collection<string> Field { get; set; } = new Collection<string>();
        public string Name { get; set; }
    }

    /// <summary>
    /// Gives a model attributes: their names are rows of "&lt;TypeEntity&gt;Attr" for the row of
    /// TypeEntity that the relation TypeEntityRelation joins to the entity; Field lists the
    /// model's key fields that an attribute row keeps when the group does not use ids.
    /// </summary>
    public class Attr
    {
        public string TypeEntity { get; set; }
        public string TypeEntityRelation { get; set; }
        public string[] Field { get; set; }
    }

    public class ViewDef
    {
        public bool IsMaterialized { get; set; }
        /// <summary>Fields separated by "::"; a leading "^" sorts descending.</summary>
        public string Order { get; set; }
    }

    public class Expr
    {
        public string Name { get; set; }
        public string[] Field { get; set; }
    }

    /// <summary>
    /// SQL text for one SqlBuilder Type; an empty Type serves every other one.
    /// </summary>
    public class SQL
    {
        public string Type { get; set; }
        public string Text { get; set; }
    }
}
