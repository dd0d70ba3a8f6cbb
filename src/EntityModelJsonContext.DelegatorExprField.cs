/*
 * Supplies System.Text.Json source-generation style metadata and fast-path writers for the entity
 * model types EntityModel, EntityModelDelegator, Expr and Field. For each type, a public accessor
 * lazily asks the context's options for the type info, and that request reaches a Create_ method.
 * The Create_ method either adopts a converter registered at runtime or builds object metadata
 * from a parameterless constructor, a lazily run property initializer and a serialize handler.
 * Serialize handlers write JSON straight to a Utf8JsonWriter in a fixed property order and pass
 * nested values to other handlers in the same context, so writing an EntityModelDelegator descends
 * into its Models list.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TalroLia.Entity.Types;
using TalroLia.Util.Types;

namespace TalroLia.Entity.Api
{
#nullable disable annotations
    public partial class EntityModelJsonContext : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes an EntityModel as one JSON object with every property present, in the order
        /// below. Nothing is skipped: false flags are written as false, and null strings become
        /// JSON null through WriteString. Collection and nested-object properties are written by
        /// emitting the name first and then letting the matching handler write only the value.
        /// </summary>
        private void EntityModelSerializeHandler(System.Text.Json.Utf8JsonWriter writer, TalroLia.Entity.Types.EntityModel value)
        {
            // A null model becomes a bare JSON null, so callers writing arrays or properties can
            // pass null values through without special cases.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WritePropertyName must come before the nested handler, because the handler writes
            // only a value; with the writer's validation on, a value inside an object without a
            // pending name makes it throw.
            writer.WritePropertyName(PropName_field);
            NameKeyedCollectionFieldSerializeHandler(writer, value.Field);
            writer.WritePropertyName(PropName_relation);
            NameKeyedCollectionRelationSerializeHandler(writer, value.Relation);
            writer.WritePropertyName(PropName_primaryKey);
            CollectionStringSerializeHandler(writer, value.PrimaryKey);
            // Booleans and strings use the combined name-and-value overloads, so they need no
            // separate WritePropertyName call.
            writer.WriteBoolean(PropName_primaryKeySpecified, value.PrimaryKeySpecified);
            writer.WriteBoolean(PropName_isView, value.IsView);
            writer.WritePropertyName(PropName_viewDef);
            ViewDefSerializeHandler(writer, value.ViewDef);
            writer.WritePropertyName(PropName_memberEntity);
            CollectionMemberEntitySerializeHandler(writer, value.MemberEntity);
            writer.WritePropertyName(PropName_viewLink);
            CollectionViewLinkSerializeHandler(writer, value.ViewLink);
            writer.WritePropertyName(PropName_attr);
            AttrSerializeHandler(writer, value.Attr);
            writer.WritePropertyName(PropName_index);
            CollectionIndexSerializeHandler(writer, value.Index);
            writer.WritePropertyName(PropName_unique);
            CollectionUniqueSerializeHandler(writer, value.Unique);
            // Name, description and the other descriptive strings are written as they are, and a
            // null string produces a JSON null rather than an omitted property.
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_description, value.Description);
            writer.WriteString(PropName_author, value.Author);
            writer.WriteString(PropName_version, value.Version);
            writer.WriteString(PropName_copyright, value.Copyright);
            writer.WriteString(PropName_lastUpdate, value.LastUpdate);
            writer.WriteBoolean(PropName_common, value.Common);
            writer.WriteBoolean(PropName_isMaterialized, value.IsMaterialized);
            writer.WriteBoolean(PropName_needsId, value.NeedsId);
            // Closes the object opened at the start; every path past the null check must reach
            // this call, or the writer is left in the middle of an object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TalroLia.Entity.Types.EntityModelDelegator> EntityModelDelegator => _EntityModelDelegator ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TalroLia.Entity.Types.EntityModelDelegator>)Options.GetTypeInfo(typeof(global::TalroLia.Entity.Types.EntityModelDelegator));

        /// <summary>
        /// Builds the metadata for EntityModelDelegator when the public accessor first asks the
        /// options for it. If the options carry a runtime converter for the type, the returned info
        /// wraps that converter and none of the object metadata below is built.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TalroLia.Entity.Types.EntityModelDelegator> Create_EntityModelDelegator(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TalroLia.Entity.Types.EntityModelDelegator>(options, out JsonTypeInfo<global::TalroLia.Entity.Types.EntityModelDelegator> jsonTypeInfo))
            {
                // The property initializer ignores its argument and reuses the captured options.
                // It runs only when property metadata is first needed, so the property array is
                // not built before then. SerializeHandler supplies the fast path that writes
                // without going through per-property metadata.
                var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TalroLia.Entity.Types.EntityModelDelegator>
                {
                    // Deserialization creates instances through the parameterless constructor and
                    // then fills them through the setters from EntityModelDelegatorPropInit; no
                    // constructor parameters are involved.
                    ObjectCreator = static () => new global::TalroLia.Entity.Types.EntityModelDelegator(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => EntityModelDelegatorPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = EntityModelDelegatorSerializeHandler
                };

                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TalroLia.Entity.Types.EntityModelDelegator>(options, objectInfo);
                // Null leaves number handling to the options instead of overriding it for this
                // type.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set in both branches, so the info records this context as its source even
            // when a runtime converter was chosen.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns metadata for the three public properties Name, Alias and Models. The array
        /// length must match the number of entries filled, and the index order is the order in
        /// which the properties are listed.
        /// </summary>
        private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EntityModelDelegatorPropInit(JsonSerializerOptions options)
        {
            var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // PropertyName is the CLR member name, and with JsonPropertyName null the JSON name
            // comes from the options' naming policy. A null Converter means the converter for the
            // property type, here string, is resolved from the options.
            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TalroLia.Entity.Types.EntityModelDelegator),
                Converter = null,
                Getter = static obj => ((global::TalroLia.Entity.Types.EntityModelDelegator)obj).Name,
                Setter = static (obj, value) => ((global::TalroLia.Entity.Types.EntityModelDelegator)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null
            };
            // CreatePropertyInfo binds these values to the options. The getters and setters cast
            // obj directly, so they assume it is an EntityModelDelegator.
            properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TalroLia.Entity.Types.EntityModelDelegator),
                Converter = null,
                Getter = static obj => ((global::TalroLia.Entity.Types.EntityModelDelegator)obj).Alias,
                Setter = static (obj, value) => ((global::TalroLia.Entity.Types.EntityModelDelegator)obj).Alias = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Alias",
                JsonPropertyName = null
            };
            properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Models is typed as List<EntityModel>, so reading or writing it through this metadata
            // uses the list and EntityModel contracts from the same options.
            var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::TalroLia.Entity.Types.EntityModel>>
            {
                // The setter's null-forgiving operator only silences nullability analysis; a JSON
                // null for Models is still assigned as null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TalroLia.Entity.Types.EntityModelDelegator),
                Converter = null,
                Getter = static obj => ((global::TalroLia.Entity.Types.EntityModelDelegator)obj).Models,
                Setter = static (obj, value) => ((global::TalroLia.Entity.Types.EntityModelDelegator)obj).Models = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Models",
                JsonPropertyName = null
            };
            properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        /// <summary>
        /// Fast-path writer for EntityModelDelegator: it writes Name and Alias as strings, then
        /// Models through the list handler. For example, a delegator with Name set, Alias null and
        /// two models produces an object with a name string, a null alias and the models written by
        /// that handler.
        /// </summary>
        private void EntityModelDelegatorSerializeHandler(System.Text.Json.Utf8JsonWriter writer, TalroLia.Entity.Types.EntityModelDelegator value)
        {
            // A null delegator becomes JSON null, matching the other handlers in this context.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_alias, value.Alias);
            writer.WritePropertyName(PropName_models);
            ListEntityModelSerializeHandler(writer, value.Models);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TalroLia.Entity.Types.Expr> Expr => _Expr ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TalroLia.Entity.Types.Expr>)Options.GetTypeInfo(typeof(global::TalroLia.Entity.Types.Expr));

        /// <summary>
        /// Follows the same construction as Create_EntityModelDelegator, but for Expr. A runtime
        /// converter from the options takes precedence; otherwise object metadata is built from a
        /// parameterless constructor, ExprPropInit and ExprSerializeHandler.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TalroLia.Entity.Types.Expr> Create_Expr(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TalroLia.Entity.Types.Expr>(options, out JsonTypeInfo<global::TalroLia.Entity.Types.Expr> jsonTypeInfo))
            {
                var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TalroLia.Entity.Types.Expr>
                {
                    ObjectCreator = static () => new global::TalroLia.Entity.Types.Expr(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ExprPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = ExprSerializeHandler
                };

                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TalroLia.Entity.Types.Expr>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes Expr's two properties, Name as a string at index 0 and Field as a string array
        /// at index 1.
        /// </summary>
        private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ExprPropInit(JsonSerializerOptions options)
        {
            var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TalroLia.Entity.Types.Expr),
                Converter = null,
                Getter = static obj => ((global::TalroLia.Entity.Types.Expr)obj).Name,
                Setter = static (obj, value) => ((global::TalroLia.Entity.Types.Expr)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null
            };
            properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Field is a string[], which cannot be filled in place, so deserialization replaces
            // the whole array through the setter.
            var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::TalroLia.Entity.Types.Expr),
                Converter = null,
                Getter = static obj => ((global::TalroLia.Entity.Types.Expr)obj).Field,
                Setter = static (obj, value) => ((global::TalroLia.Entity.Types.Expr)obj).Field = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Field",
                JsonPropertyName = null
            };
            properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        /// <summary>
        /// Writes Expr as an object holding its name string, followed by its Field array, which the
        /// string-array handler writes after the property name.
        /// </summary>
        private void ExprSerializeHandler(System.Text.Json.Utf8JsonWriter writer, TalroLia.Entity.Types.Expr value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.Name);
            writer.WritePropertyName(PropName_field);
            StringArraySerializeHandler(writer, value.Field);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TalroLia.Entity.Types.Field> Field => _Field ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TalroLia.Entity.Types.Field>)Options.GetTypeInfo(typeof(global::TalroLia.Entity.Types.Field));

        /// <summary>
        /// Creates Field metadata the same way as the other Create_ methods. When no runtime
        /// converter applies, it pairs a parameterless constructor with FieldPropInit and
        /// FieldSerializeHandler.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::TalroLia.Entity.Types.Field> Create_Field(System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::TalroLia.Entity.Types.Field>(options, out JsonTypeInfo<global::TalroLia.Entity.Types.Field> jsonTypeInfo))
            {
                var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::TalroLia.Entity.Types.Field>
                {
                    ObjectCreator = static () => new global::TalroLia.Entity.Types.Field(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FieldPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = FieldSerializeHandler
                };

                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::TalroLia.Entity.Types.Field>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As with the other types, the originating resolver is recorded after either branch,
            // before the info is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
