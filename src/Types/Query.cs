using System;
using System.Collections.ObjectModel;

namespace TalroLia.Entity.Types
{
    /// <summary>
    /// A select over an EntityQuery and its links: fields and functions of any query of the tree
    /// (by the query's Id), ordered by fields of any of them. With functions, the fields group.
    /// </summary>
    public class Query
    {
        public Query(EntityQuery entityQuery)
        {
            EntityQuery = entityQuery;
        }

        public EntityQuery EntityQuery { get; }
        public Collection<Tuple<Guid, string[]>> Fields { get; } = new Collection<Tuple<Guid, string[]>>();
        public Collection<Tuple<Guid, SimpleFunction>> Functions { get; } = new Collection<Tuple<Guid, SimpleFunction>>();

        /// <summary>Query id, field, and true for a descending order.</summary>
        public Collection<Tuple<Guid, string, bool>> OrderBy { get; } = new Collection<Tuple<Guid, string, bool>>();

        public uint Limit { get; set; }
        public uint Offset { get; set; }
        public bool Distinct { get; set; }

        public override string ToString()
        {
            return EntityQuery.ToString();
        }
    }

    public enum SimpleFunctionType
    {
        Count,
        CountDistinct,
        Sum,
        /// <summary>The least absolute value.</summary>
        MinValue,
        /// <summary>The greatest absolute value.</summary>
        MaxValue,
        Min,
        Max,
        Avg
    }

    /// <summary>An aggregate function of a field (Count without a field counts rows).</summary>
    public class SimpleFunction
    {
        public SimpleFunction(SimpleFunctionType type, string field = null)
        {
            Type = type;
            Field = field;
        }

        public SimpleFunctionType Type { get; set; }
        public string Field { get; set; }

        public override string ToString()
        {
            return Type + "(" + Field + ")";
        }
    }

    public enum UpdateFunctionType
    {
        Increment,
        Decrement,
        Set,
        Now
    }

    /// <summary>A change of a field by Value: added, subtracted, set, or set to the current time.</summary>
    public class UpdateFunction
    {
        public UpdateFunction(UpdateFunctionType type, string field, object value = null)
        {
            Type = type;
            Field = field;
            Value = value;
        }

        public UpdateFunctionType Type { get; set; }
        public string Field { get; set; }
        public object Value { get; set; }

        public override string ToString()
        {
            return Type + " " + Field + " " + Value;
        }
    }
}
