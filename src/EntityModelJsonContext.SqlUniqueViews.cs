/*
 * Describes to System.Text.Json, without reflection, how to serialize the entity types SQL,
 * Unique, ViewDef and ViewLink, arrays of SQL, and the ViewLinkJoin enum, and exposes that
 * metadata as lazily cached properties of this context. Each public property asks
 * Options.GetTypeInfo once and keeps the result in a backing field. The Create_ methods first
 * defer to any runtime custom converter registered for the type, and otherwise build object, array
 * or value metadata. That metadata pairs a property list (the PropInit methods) with a
 * direct-write serialize handler that emits JSON through Utf8JsonWriter.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TalroLia.Entity.Types;
using TalroLia.Util.Types;

namespace TalroLia.Entity.Api
{
    public partial class EntityModelJsonContext
    {
        /// <summary>
        /// Builds the two property descriptors for SQL, Type at index 0 and Text at index 1, each
        /// with a cast-and-access getter and setter so no reflection is needed to read or assign
        /// the values.
        /// </summary>
        private static JsonPropertyInfo[] SQLPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of descriptors filled below; adding a
            // property to SQL means growing this and adding another index.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            // PropertyName is the CLR member name, and a null JsonPropertyName leaves the JSON
            // name to the options' naming policy rather than an explicit override.
            var info0 = new JsonPropertyInfoValues<string>{
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::TalroLia.Entity.Types.SQL),
                        Converter = null,
                        Getter = static obj => ((global::TalroLia.Entity.Types.SQL)obj).Type,
                        Setter = static (obj, value) => ((global::TalroLia.Entity.Types.SQL)obj).Type = value!,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Type",
                        JsonPropertyName = null,
                    };
            // CreatePropertyInfo binds the descriptor to these options, so the same options
            // instance must be used for the type info that owns it.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            var info1 = new JsonPropertyInfoValues<string>{
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::TalroLia.Entity.Types.SQL),
                        Converter = null,
                        Getter = static obj => ((global::TalroLia.Entity.Types.SQL)obj).Text,
                        Setter = static (obj, value) => ((global::TalroLia.Entity.Types.SQL)obj).Text = value!,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Text",
                        JsonPropertyName = null,
                    };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            return properties;
        }

        /// <summary>
        /// Writes a SQL object directly, bypassing the metadata-driven path; the JSON names come
        /// from the PropName_ fields, not from the PropertyName strings above, so renaming one does
        /// not change the other.
        /// </summary>
        private void SQLSerializeHandler(Utf8JsonWriter writer, global::TalroLia.Entity.Types.SQL? value)
        {
            // A null SQL becomes the JSON literal null instead of an empty object, which also
            // covers null elements inside a SQL array.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // Utf8JsonWriter writes a null string value as JSON null, so a missing Type or Text
            // still yields a property with a null value rather than omitting it.
            writer.WriteString(PropName_type, value.Type);
            writer.WriteString(PropName_text, value.Text);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the type information for the type.
        /// </summary>
        public JsonTypeInfo<global::TalroLia.Entity.Types.SQL[]> SQLArray => _SQLArray ??=
            (JsonTypeInfo<global::TalroLia.Entity.Types.SQL[]>)Options.GetTypeInfo(typeof(global::TalroLia.Entity.Types.SQL[]));
        /// <summary>
        /// Returns the metadata for SQL[], preferring a converter supplied at run time and
        /// otherwise building array metadata around SQLArraySerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::TalroLia.Entity.Types.SQL[]> Create_SQLArray(JsonSerializerOptions options)
        {
            // When the options hold a custom converter for SQL[], that converter's type info is
            // used as is and none of the array setup below runs.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TalroLia.Entity.Types.SQL[]>(options, out JsonTypeInfo<global::TalroLia.Entity.Types.SQL[]> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::TalroLia.Entity.Types.SQL[]>
                {
                    // No creator is given because the array metadata from CreateArrayInfo handles
                    // building the array itself.
                    ObjectCreator = null,
                    SerializeHandler = SQLArraySerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::TalroLia.Entity.Types.SQL?>(options, collectionInfo);
                // A null NumberHandling adds no per-type override, leaving number handling to the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Records this context as the resolver that produced the metadata, on both the
            // converter path and the built path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes the array by calling SQLSerializeHandler once per element in index order, so [a,
        /// null] becomes an array holding a's object followed by null.
        /// </summary>
        private void SQLArraySerializeHandler(Utf8JsonWriter writer, global::TalroLia.Entity.Types.SQL[]? value)
        {
            // A null array is written as null, while an empty array is written as [] because the
            // loop body never runs.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for(int i=0 ; i< value.Length; i++)
            {
                SQLSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }


        /// <summary>
        /// Defines the type information for the type.
        /// </summary>
        public JsonTypeInfo<Unique> Unique => _Unique ??=
            (JsonTypeInfo<Unique>)Options.GetTypeInfo(typeof(Unique));
        /// <summary>
        /// Builds Unique metadata with a parameterless creator, so deserialization creates an empty
        /// Unique and then assigns Field and Name through their setters.
        /// </summary>
        private JsonTypeInfo<Unique> Create_Unique(JsonSerializerOptions options)
        {
            // A runtime custom converter for Unique takes precedence over the object metadata
            // built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Unique>(options, out JsonTypeInfo<Unique> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<Unique>
                {
                    ObjectCreator = static () => new global::TalroLia.Entity.Types.Unique(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => UniquePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = UniqueSerializeHandler,
                };

                // PropertyMetadataInitializer is a callback, so UniquePropInit runs only when the
                // library asks for the property list, not at this point.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Unique>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Set after either branch so the returned info is always tied to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Declares Field, a string collection, at index 0 and Name at index 1, matching the order
        /// UniqueSerializeHandler writes them.
        /// </summary>
        private static JsonPropertyInfo[] UniquePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<Collection<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TalroLia.Entity.Types.Unique),
                Converter = null,
                Getter = static obj => ((global::TalroLia.Entity.Types.Unique)obj).Field,
                Setter = static (obj, value) => ((global::TalroLia.Entity.Types.Unique)obj).Field = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Field",
                JsonPropertyName = null,
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<Collection<string>>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TalroLia.Entity.Types.Unique),
                Converter = null,
                Getter = static obj => ((global::TalroLia.Entity.Types.Unique)obj).Name,
                Setter = static (obj, value) => ((global::TalroLia.Entity.Types.Unique)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            return properties;
        }
        /// <summary>
        /// Writes a Unique as an object whose first property is the Field collection, then Name.
        /// </summary>
        private void UniqueSerializeHandler(Utf8JsonWriter writer, Unique? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Only the property name is written here; CollectionStringSerializeHandler must write
            // the value next, or the writer would hold a name with no value before the following
            // property.
            writer.WritePropertyName(PropName_field);
            CollectionStringSerializeHandler(writer, value.Field);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteEndObject();
        }


        /// <summary>
        /// Defines the type information for the type.
        /// </summary>
        public JsonTypeInfo<ViewDef> ViewDef => _ViewDef ??=
            (JsonTypeInfo<ViewDef>)Options.GetTypeInfo(typeof(ViewDef));
        /// <summary>
        /// Builds ViewDef metadata the same way as Unique: a parameterless creator plus setters for
        /// IsMaterialized and Order.
        /// </summary>
        private JsonTypeInfo<ViewDef> Create_ViewDef(JsonSerializerOptions options)
        {
            // A converter registered for ViewDef at run time replaces all of the object metadata
            // built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<ViewDef>(options, out JsonTypeInfo<ViewDef> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<ViewDef>
                {
                    ObjectCreator = static () => new global::TalroLia.Entity.Types.ViewDef(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ViewDefPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = ViewDefSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ViewDef>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Two descriptors, a bool at index 0 and a string at index 1; the bool descriptor's getter
        /// and setter pass the value without boxing through the generic JsonPropertyInfoValues
        /// type.
        /// </summary>
        private static JsonPropertyInfo[] ViewDefPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TalroLia.Entity.Types.ViewDef),
                Converter = null,
                Getter = static obj => ((global::TalroLia.Entity.Types.ViewDef)obj).IsMaterialized,
                Setter = static (obj, value) => ((global::TalroLia.Entity.Types.ViewDef)obj).IsMaterialized = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsMaterialized",
                JsonPropertyName = null,
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TalroLia.Entity.Types.ViewDef),
                Converter = null,
                Getter = static obj => ((global::TalroLia.Entity.Types.ViewDef)obj).Order,
                Setter = static (obj, value) => ((global::TalroLia.Entity.Types.ViewDef)obj).Order = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Order",
                JsonPropertyName = null,
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            return properties;
        }
        /// <summary>
        /// Writes IsMaterialized as a JSON true or false, then Order as a string or null.
        /// </summary>
        private void ViewDefSerializeHandler(Utf8JsonWriter writer, ViewDef? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteBoolean always emits a value, so false is written explicitly and never left out
            // of the object.
            writer.WriteBoolean(PropName_isMaterialized, value.IsMaterialized);
            writer.WriteString(PropName_order, value.Order);
            writer.WriteEndObject();
        }


        /// <summary>
        /// Defines the type information for the type.
        /// </summary>
        public JsonTypeInfo<ViewLink> ViewLink => _ViewLink ??=
            (JsonTypeInfo<ViewLink>)Options.GetTypeInfo(typeof(ViewLink));
        /// <summary>
        /// Builds ViewLink metadata; its Join property is an enum whose metadata comes from
        /// Create_ViewLinkJoin rather than from this method.
        /// </summary>
        private JsonTypeInfo<ViewLink> Create_ViewLink(JsonSerializerOptions options)
        {
            // When no runtime converter exists for ViewLink, object metadata with a parameterless
            // creator and four property descriptors is built instead.
            if (!TryGetTypeInfoForRuntimeCustomConverter<ViewLink>(options, out JsonTypeInfo<ViewLink> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<ViewLink>
                {
                    ObjectCreator = static () => new global::TalroLia.Entity.Types.ViewLink(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ViewLinkPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = ViewLinkSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ViewLink>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Declares four properties in the order KeyMap, Alias, RelatedAlias, Join, which the array
        /// length of 4 must match.
        /// </summary>
        private static JsonPropertyInfo[] ViewLinkPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            // KeyMap holds a collection of KeyMap items, so its descriptor type is Collection of
            // KeyMap rather than a single value.
            var info0 = new JsonPropertyInfoValues<Collection<KeyMap>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewLink),
                Converter = null,
                Getter = static obj => ((ViewLink)obj).KeyMap,
                Setter = static (obj, value) => ((ViewLink)obj).KeyMap = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KeyMap",
                JsonPropertyName = null,
                };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<Collection<KeyMap>>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewLink),
                Converter = null,
                Getter = static obj => ((ViewLink)obj).Alias,
                Setter = static (obj, value) => ((ViewLink)obj).Alias = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Alias",
                JsonPropertyName = null,
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewLink),
                Converter = null,
                Getter = static obj => ((ViewLink)obj).RelatedAlias,
                Setter = static (obj, value) => ((ViewLink)obj).RelatedAlias = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RelatedAlias",
                JsonPropertyName = null,
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            // Join is typed as the ViewLinkJoin enum; the converter that handles it is resolved
            // from the options through the ViewLinkJoin metadata, since Converter is null here.
            var info3 = new JsonPropertyInfoValues<ViewLinkJoin>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewLink),
                Converter = null,
                Getter = static obj => ((ViewLink)obj).Join,
                Setter = static (obj, value) => ((ViewLink)obj).Join = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Join",
                JsonPropertyName = null,
                };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<ViewLinkJoin>(options, info3);

            return properties;
        }
        /// <summary>
        /// Writes the ViewLink fields in descriptor order, delegating the collection and the enum
        /// to other handlers.
        /// </summary>
        private void ViewLinkSerializeHandler(Utf8JsonWriter writer, ViewLink? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_keyMap);
            // CollectionKeyMapSerializeHandler must write the value for the property name written
            // just above.
            CollectionKeyMapSerializeHandler(writer, value.KeyMap);
            writer.WriteString(PropName_alias, value.Alias);
            writer.WriteString(PropName_relatedAlias, value.RelatedAlias);

            writer.WritePropertyName(PropName_join);
            // Here ViewLinkJoin names this context's type-info property, not the enum type, so the
            // enum goes through its string converter and appears as its member name rather than a
            // number.
            JsonSerializer.Serialize(writer, value.Join, ViewLinkJoin);

            writer.WriteEndObject();
        }


        /// <summary>
        /// Defines the type information for the type.
        /// </summary>
        public JsonTypeInfo<ViewLinkJoin> ViewLinkJoin => _ViewLinkJoin ??=
            (JsonTypeInfo<ViewLinkJoin>)Options.GetTypeInfo(typeof(ViewLinkJoin));
        /// <summary>
        /// The enum is described as a plain value backed by a string enum converter rather than as
        /// an object with properties.
        /// </summary>
        private JsonTypeInfo<ViewLinkJoin> Create_ViewLinkJoin(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ViewLinkJoin>(options, out JsonTypeInfo<ViewLinkJoin> jsonTypeInfo))
            {
                // ExpandConverter receives the string enum converter along with the enum type and
                // options, and its result becomes the converter for the value metadata.
                JsonConverter converter = ExpandConverter(typeof(ViewLinkJoin), new JsonStringEnumConverter<ViewLinkJoin>(), options, true);
                
                // Value metadata has no property list or serialize handler; every read and write
                // goes through the converter.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<ViewLinkJoin>(options, converter);
            }

            // As in the other Create_ methods, the returned info is tied to this context whichever
            // branch produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }


        /// <summary>
        /// Defines the type information for the type.
        /// </summary>
        public JsonTypeInfo<NameKeyedCollection<EntityModel>> NameKeyedCollectionEntityModel => _NameKeyedCollectionEntityModel ??=
            (JsonTypeInfo<NameKeyedCollection<EntityModel>>)Options.GetTypeInfo(typeof(NameKeyedCollection<EntityModel>));
    }
}
