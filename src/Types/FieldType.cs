using System;
using System.Collections.Generic;
using System.Globalization;
using TalroLia.Util.Types;

namespace TalroLia.Entity.Types
{
    /// <summary>
    /// A type that fields name: its SQL type (with Length when above 0) and its .NET type
    /// (NetType, a System type name such as "String" or "Guid"). An Auto type gets its value, when
    /// none is given, from the static method AutoMethod of the type AutoType.
    /// </summary>
    public class FieldType : INamed
    {
        public string Name { get; set; }
        public string SqlType { get; set; }
        public string NetType { get; set; }
        public int Length { get; set; }
        public bool Auto { get; set; }
        public string AutoType { get; set; }
        public string AutoMethod { get; set; }

        internal object NewValue()
        {
            return Type.GetType(AutoType ?? string.Empty)?.GetMethod(AutoMethod ?? string.Empty, Type.EmptyTypes)
                ?.Invoke(null, null);
        }

        internal object ToNetType(object value)
        {
            var type = Type.GetType("System." + NetType);
            if (value == null || value is DBNull) return null;
            if (type == null || type.IsInstanceOfType(value)) return value;
            if (value is string s && s.Length == 0) return null;
            if (type == typeof(Guid)) return value is byte[] b ? new Guid(b) : Guid.Parse(value.ToString());
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The field types of a data source.
    /// </summary>
    public class FieldTypeModel
    {
        public string Name { get; set; }
        public NameKeyedCollection<FieldType> FieldType { get; set; } = new NameKeyedCollection<FieldType>();
    }

    /// <summary>
    /// The fields of a model, by name, with their field types.
    /// </summary>
    public class EntityFieldInfo : Dictionary<string, FieldType>
    {
    }
}
