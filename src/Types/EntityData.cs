using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TalroLia.Entity.Types
{
    /// <summary>
    /// Entities to load into a delegator, such as rows read from a file.
    /// </summary>
    public class EntityDataCollection
    {
        public Collection<EntityData> EntityData { get; set; } = new Collection<EntityData>();
    }

    /// <summary>
    /// The values of one entity of Model, by field name, as text or as values of any type; the
    /// delegator converts them to the types of the model's fields.
    /// </summary>
    public class EntityData
    {
        public string Model { get; set; }
        public Dictionary<string, object> Values { get; set; } = new Dictionary<string, object>();

        public Dictionary<string, object> ToDictionary()
        {
            return Values.ToDictionary(kv => kv.Key, kv => kv.Value);
        }
    }
}
