using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TalroLia.Entity.Types
{
    public enum SetOp
    {
        Union,
        Intersect,
        Except
    }

    /// <summary>
    /// A query on a model: conditions (grouped, AND unless a group says OR), links to queries on
    /// related models, set operations with other queries, order, limit and offset.
    /// </summary>
    public class EntityQuery
    {
        /// <summary>
        /// The field name that stands for an entity's identifier, whatever column holds it.
        /// </summary>
        public const string IdentifierKey = "_identifier";

        public EntityQuery(string model)
        {
            Model = model;
        }

        /// <summary>A query for the entities whose field equals value.</summary>
        public EntityQuery(string model, string field, object value) : this(model)
        {
            AddCondition(field, ConditionOperator.Equal, value);
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Model { get; set; }
        public EntityConditionGroup ConditionGroups { get; } = new EntityConditionGroup();

        /// <summary>The conditions of the outermost group.</summary>
        public Collection<EntityCondition> Conditions => ConditionGroups.Conditions;

        public Collection<Link> Links { get; } = new Collection<Link>();
        public Collection<Tuple<EntityQuery, SetOp>> SetOps { get; } = new Collection<Tuple<EntityQuery, SetOp>>();

        /// <summary>Fields with true for a descending order.</summary>
        public Collection<Tuple<string, bool>> OrderBy { get; } = new Collection<Tuple<string, bool>>();

        public Collection<string> GroupBy { get; } = new Collection<string>();

        /// <summary>
        /// The fields that the query selects: on a linked query they come back with the root's
        /// values under "prefix.field" (see Link.Prefix), and ToQuery selects them.
        /// </summary>
        public Collection<string> Fields { get; } = new Collection<string>();

        /// <summary>0 for no limit.</summary>
        public uint Limit { get; set; }
        public uint Offset { get; set; }
        public bool Distinct { get; set; }

        public EntityQuery AddCondition(string field, ConditionOperator op, object value, bool matchCase = true, bool ignoreSpecial = false)
        {
            Conditions.Add(new EntityCondition(field, op, value, matchCase, ignoreSpecial));
            return this;
        }

        /// <summary>Links the query's fieldName to relatedFieldName of the related query's model.</summary>
        public EntityQuery AddLink(string fieldName, string relatedFieldName, EntityQuery relatedQuery)
        {
            Links.Add(new Link(fieldName, relatedFieldName, relatedQuery));
            return this;
        }

        public EntityQuery AddOrderBy(string field, bool descending = false)
        {
            OrderBy.Add(new Tuple<string, bool>(field, descending));
            return this;
        }

        /// <summary>
        /// A copy with collections of its own, so that changing it leaves this query as it is;
        /// the conditions, links and set operations themselves are shared.
        /// </summary>
        public EntityQuery Clone()
        {
            var q = new EntityQuery(Model) { Limit = Limit, Offset = Offset, Distinct = Distinct };
            q.ConditionGroups.UseOr = ConditionGroups.UseOr;
            foreach (var c in Conditions) q.Conditions.Add(c);
            foreach (var g in ConditionGroups.Groups) q.ConditionGroups.Groups.Add(g);
            foreach (var l in Links) q.Links.Add(l);
            foreach (var s in SetOps) q.SetOps.Add(s);
            foreach (var o in OrderBy) q.OrderBy.Add(o);
            foreach (var g in GroupBy) q.GroupBy.Add(g);
            foreach (var f in Fields) q.Fields.Add(f);
            return q;
        }

        /// <summary>
        /// A Query that selects the Fields of this query and of its linked queries, in this
        /// query's order, limit, offset and distinct.
        /// </summary>
        public Query ToQuery()
        {
            var q = new Query(this) { Limit = Limit, Offset = Offset, Distinct = Distinct };
            AddFields(q, this);
            foreach (var o in OrderBy) q.OrderBy.Add(new Tuple<Guid, string, bool>(Id, o.Item1, o.Item2));
            return q;
        }

        private static void AddFields(Query q, EntityQuery eq)
        {
            if (eq.Fields.Count > 0) q.Fields.Add(new Tuple<Guid, string[]>(eq.Id, eq.Fields.ToArray()));
            foreach (var l in eq.Links) AddFields(q, l.RelatedQuery);
        }

        public override string ToString()
        {
            return Model;
        }
    }

    public enum ConditionOperator
    {
        Equal,
        NotEqual,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual,
        /// <summary>Value is a LIKE pattern.</summary>
        Like,
        NotLike,
        StartsWith,
        EndsWith,
        Contains,
        /// <summary>Value is a sequence of values.</summary>
        In,
        NotIn
    }

    /// <summary>
    /// A condition on a field. MatchCase false compares text in any case; IgnoreSpecial compares
    /// text without its characters that are neither letters nor digits. A null Value with Equal
    /// or NotEqual tests for null.
    /// </summary>
    public class EntityCondition
    {
        public EntityCondition(string field, ConditionOperator op, object value, bool matchCase = true, bool ignoreSpecial = false)
        {
            Field = field;
            Operator = op;
            Value = value;
            MatchCase = matchCase;
            IgnoreSpecial = ignoreSpecial;
        }

        public string Field { get; set; }
        public ConditionOperator Operator { get; set; }
        public object Value { get; set; }
        public bool MatchCase { get; set; }
        public bool IgnoreSpecial { get; set; }
    }

    /// <summary>
    /// Conditions and nested groups, joined by AND, or by OR when UseOr is set.
    /// </summary>
    public class EntityConditionGroup
    {
        public Collection<EntityCondition> Conditions { get; } = new Collection<EntityCondition>();
        public Collection<EntityConditionGroup> Groups { get; } = new Collection<EntityConditionGroup>();
        public bool UseOr { get; set; }
    }

    /// <summary>
    /// A join from a query to a query on a related model. A link whose related query (or one
    /// below it) has Fields projects them, joined by Join, under Prefix (the related model's
    /// name when there is none); any other link filters the query.
    /// </summary>
    public class Link
    {
        public Link(string fieldName, string relatedFieldName, EntityQuery relatedQuery)
        {
            KeyMap.Add(new KeyMap(fieldName, relatedFieldName));
            RelatedQuery = relatedQuery;
        }

        public Collection<KeyMap> KeyMap { get; } = new Collection<KeyMap>();
        public EntityQuery RelatedQuery { get; }
        public string Prefix { get; set; }
        public ViewLinkJoin Join { get; set; }
    }

    /// <summary>
    /// Tells the links that project fields (joined, their fields added to the select) from the
    /// links that filter.
    /// </summary>
    public static class EntityQueryLinkFieldExpand
    {
        public static bool IsFieldProjectionSubtree(Link link)
        {
            return link.RelatedQuery.Fields.Count > 0 || link.RelatedQuery.Links.Any(IsFieldProjectionSubtree);
        }

        public static bool HasFieldLinksInSubtree(EntityQuery query)
        {
            return query.Links.Any(IsFieldProjectionSubtree);
        }

        public static bool HasFilterLinks(EntityQuery query)
        {
            return query.Links.Any(l => !IsFieldProjectionSubtree(l));
        }

        /// <summary>The "prefix.field" names of every projected field.</summary>
        public static IEnumerable<string> CollectProjectedFieldNames(EntityQuery query)
        {
            foreach (var l in query.Links.Where(IsFieldProjectionSubtree))
            {
                var prefix = l.Prefix ?? l.RelatedQuery.Model;
                foreach (var f in l.RelatedQuery.Fields) yield return prefix + "." + f;
                foreach (var f in CollectProjectedFieldNames(l.RelatedQuery)) yield return f;
            }
        }
    }
}
