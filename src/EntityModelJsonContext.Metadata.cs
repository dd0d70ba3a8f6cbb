using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TalroLia.Entity.Types;
using TalroLia.Util.Types;
using Index = TalroLia.Entity.Types.Index;

namespace TalroLia.Entity.Api
{
#nullable disable annotations
    /// <summary>
    /// The metadata of the types that the context lists and that its other parts do not hold:
    /// the cached type infos, and for each type its creator, property metadata and fast writer.
    /// Enums are read and written by name.
    /// </summary>
    public partial class EntityModelJsonContext
    {
        private JsonTypeInfo<bool>? _Boolean;
        private JsonTypeInfo<Attr>? _Attr;
        private JsonTypeInfo<EntityModel>? _EntityModel;
        private JsonTypeInfo<EntityModelDelegator>? _EntityModelDelegator;
        private JsonTypeInfo<Expr>? _Expr;
        private JsonTypeInfo<Field>? _Field;
        private JsonTypeInfo<Index>? _Index;
        private JsonTypeInfo<KeyMap>? _KeyMap;
        private JsonTypeInfo<MemberEntity>? _MemberEntity;
        private JsonTypeInfo<MemberEntityJoin>? _MemberEntityJoin;
        private JsonTypeInfo<Relation>? _Relation;
        private JsonTypeInfo<RelationType>? _RelationType;
        private JsonTypeInfo<SQL>? _SQL;
        private JsonTypeInfo<SQL[]>? _SQLArray;
        private JsonTypeInfo<Unique>? _Unique;
        private JsonTypeInfo<ViewDef>? _ViewDef;
        private JsonTypeInfo<ViewLink>? _ViewLink;
        private JsonTypeInfo<ViewLinkJoin>? _ViewLinkJoin;
        private JsonTypeInfo<NameKeyedCollection<EntityModel>>? _NameKeyedCollectionEntityModel;
        private JsonTypeInfo<NameKeyedCollection<EntityModelDelegator>>? _NameKeyedCollectionEntityModelDelegator;
        private JsonTypeInfo<NameKeyedCollection<Field>>? _NameKeyedCollectionField;
        private JsonTypeInfo<NameKeyedCollection<Relation>>? _NameKeyedCollectionRelation;
        private JsonTypeInfo<List<EntityModel>>? _ListEntityModel;
        private JsonTypeInfo<Collection<Index>>? _CollectionIndex;
        private JsonTypeInfo<Collection<KeyMap>>? _CollectionKeyMap;
        private JsonTypeInfo<Collection<MemberEntity>>? _CollectionMemberEntity;
        private JsonTypeInfo<Collection<Unique>>? _CollectionUnique;
        private JsonTypeInfo<Collection<ViewLink>>? _CollectionViewLink;
        private JsonTypeInfo<Collection<string>>? _CollectionString;
        private JsonTypeInfo<DateTime>? _DateTime;
        private JsonTypeInfo<string>? _String;
        private JsonTypeInfo<string[]>? _StringArray;

        public JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<Attr> Attr
        {
            get => _Attr ??= (JsonTypeInfo<Attr>)Options.GetTypeInfo(typeof(Attr));
        }

        private JsonTypeInfo<Attr> Create_Attr(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Attr>(options, out JsonTypeInfo<Attr> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<Attr>
                {
                    ObjectCreator = () => new Attr(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AttrPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = AttrSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Attr>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] AttrPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Attr),
                Converter = null,
                Getter = static obj => ((Attr)obj).TypeEntity,
                Setter = static (obj, value) => ((Attr)obj).TypeEntity = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TypeEntity",
                JsonPropertyName = null,
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Attr),
                Converter = null,
                Getter = static obj => ((Attr)obj).TypeEntityRelation,
                Setter = static (obj, value) => ((Attr)obj).TypeEntityRelation = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TypeEntityRelation",
                JsonPropertyName = null,
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new JsonPropertyInfoValues<string[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Attr),
                Converter = null,
                Getter = static obj => ((Attr)obj).Field,
                Setter = static (obj, value) => ((Attr)obj).Field = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Field",
                JsonPropertyName = null,
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<string[]>(options, info2);

            return properties;
        }

        private void AttrSerializeHandler(Utf8JsonWriter writer, Attr? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_typeEntity, value.TypeEntity);
            writer.WriteString(PropName_typeEntityRelation, value.TypeEntityRelation);
            writer.WritePropertyName(PropName_field);
            StringArraySerializeHandler(writer, value.Field);

            writer.WriteEndObject();
        }

        public JsonTypeInfo<EntityModel> EntityModel
        {
            get => _EntityModel ??= (JsonTypeInfo<EntityModel>)Options.GetTypeInfo(typeof(EntityModel));
        }

        private JsonTypeInfo<EntityModel> Create_EntityModel(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<EntityModel>(options, out JsonTypeInfo<EntityModel> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<EntityModel>
                {
                    ObjectCreator = () => new EntityModel(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => EntityModelPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = EntityModelSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<EntityModel>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] EntityModelPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[20];

            var info0 = new JsonPropertyInfoValues<NameKeyedCollection<Field>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).Field,
                Setter = static (obj, value) => ((EntityModel)obj).Field = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Field",
                JsonPropertyName = null,
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<NameKeyedCollection<Field>>(options, info0);

            var info1 = new JsonPropertyInfoValues<NameKeyedCollection<Relation>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).Relation,
                Setter = static (obj, value) => ((EntityModel)obj).Relation = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Relation",
                JsonPropertyName = null,
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<NameKeyedCollection<Relation>>(options, info1);

            var info2 = new JsonPropertyInfoValues<Collection<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).PrimaryKey,
                Setter = static (obj, value) => ((EntityModel)obj).PrimaryKey = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PrimaryKey",
                JsonPropertyName = null,
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<Collection<string>>(options, info2);

            var info3 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).PrimaryKeySpecified,
                Setter = static (obj, value) => ((EntityModel)obj).PrimaryKeySpecified = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PrimaryKeySpecified",
                JsonPropertyName = null,
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).IsView,
                Setter = static (obj, value) => ((EntityModel)obj).IsView = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsView",
                JsonPropertyName = null,
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            var info5 = new JsonPropertyInfoValues<ViewDef>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).ViewDef,
                Setter = static (obj, value) => ((EntityModel)obj).ViewDef = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ViewDef",
                JsonPropertyName = null,
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo<ViewDef>(options, info5);

            var info6 = new JsonPropertyInfoValues<Collection<MemberEntity>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).MemberEntity,
                Setter = static (obj, value) => ((EntityModel)obj).MemberEntity = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MemberEntity",
                JsonPropertyName = null,
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo<Collection<MemberEntity>>(options, info6);

            var info7 = new JsonPropertyInfoValues<Collection<ViewLink>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).ViewLink,
                Setter = static (obj, value) => ((EntityModel)obj).ViewLink = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ViewLink",
                JsonPropertyName = null,
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo<Collection<ViewLink>>(options, info7);

            var info8 = new JsonPropertyInfoValues<Attr>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).Attr,
                Setter = static (obj, value) => ((EntityModel)obj).Attr = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Attr",
                JsonPropertyName = null,
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo<Attr>(options, info8);

            var info9 = new JsonPropertyInfoValues<Collection<Index>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).Index,
                Setter = static (obj, value) => ((EntityModel)obj).Index = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Index",
                JsonPropertyName = null,
            };

            properties[9] = JsonMetadataServices.CreatePropertyInfo<Collection<Index>>(options, info9);

            var info10 = new JsonPropertyInfoValues<Collection<Unique>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).Unique,
                Setter = static (obj, value) => ((EntityModel)obj).Unique = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Unique",
                JsonPropertyName = null,
            };

            properties[10] = JsonMetadataServices.CreatePropertyInfo<Collection<Unique>>(options, info10);

            var info11 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).Name,
                Setter = static (obj, value) => ((EntityModel)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
            };

            properties[11] = JsonMetadataServices.CreatePropertyInfo<string>(options, info11);

            var info12 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).Description,
                Setter = static (obj, value) => ((EntityModel)obj).Description = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = null,
            };

            properties[12] = JsonMetadataServices.CreatePropertyInfo<string>(options, info12);

            var info13 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).Author,
                Setter = static (obj, value) => ((EntityModel)obj).Author = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Author",
                JsonPropertyName = null,
            };

            properties[13] = JsonMetadataServices.CreatePropertyInfo<string>(options, info13);

            var info14 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).Version,
                Setter = static (obj, value) => ((EntityModel)obj).Version = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
            };

            properties[14] = JsonMetadataServices.CreatePropertyInfo<string>(options, info14);

            var info15 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).Copyright,
                Setter = static (obj, value) => ((EntityModel)obj).Copyright = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Copyright",
                JsonPropertyName = null,
            };

            properties[15] = JsonMetadataServices.CreatePropertyInfo<string>(options, info15);

            var info16 = new JsonPropertyInfoValues<DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).LastUpdate,
                Setter = static (obj, value) => ((EntityModel)obj).LastUpdate = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastUpdate",
                JsonPropertyName = null,
            };

            properties[16] = JsonMetadataServices.CreatePropertyInfo<DateTime>(options, info16);

            var info17 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).Common,
                Setter = static (obj, value) => ((EntityModel)obj).Common = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Common",
                JsonPropertyName = null,
            };

            properties[17] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info17);

            var info18 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).IsMaterialized,
                Setter = static (obj, value) => ((EntityModel)obj).IsMaterialized = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsMaterialized",
                JsonPropertyName = null,
            };

            properties[18] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info18);

            var info19 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(EntityModel),
                Converter = null,
                Getter = static obj => ((EntityModel)obj).NeedsId,
                Setter = static (obj, value) => ((EntityModel)obj).NeedsId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NeedsId",
                JsonPropertyName = null,
            };

            properties[19] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info19);

            return properties;
        }

        private static JsonPropertyInfo[] FieldPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[10];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Field),
                Converter = null,
                Getter = static obj => ((Field)obj).Name,
                Setter = static (obj, value) => ((Field)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Field),
                Converter = null,
                Getter = static obj => ((Field)obj).Type,
                Setter = static (obj, value) => ((Field)obj).Type = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new JsonPropertyInfoValues<SQL[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Field),
                Converter = null,
                Getter = static obj => ((Field)obj).Formula,
                Setter = static (obj, value) => ((Field)obj).Formula = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Formula",
                JsonPropertyName = null,
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<SQL[]>(options, info2);

            var info3 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Field),
                Converter = null,
                Getter = static obj => ((Field)obj).NotNull,
                Setter = static (obj, value) => ((Field)obj).NotNull = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NotNull",
                JsonPropertyName = null,
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Field),
                Converter = null,
                Getter = static obj => ((Field)obj).AutoIncrement,
                Setter = static (obj, value) => ((Field)obj).AutoIncrement = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AutoIncrement",
                JsonPropertyName = null,
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            var info5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Field),
                Converter = null,
                Getter = static obj => ((Field)obj).IsArray,
                Setter = static (obj, value) => ((Field)obj).IsArray = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsArray",
                JsonPropertyName = null,
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

            var info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Field),
                Converter = null,
                Getter = static obj => ((Field)obj).Default,
                Setter = static (obj, value) => ((Field)obj).Default = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Default",
                JsonPropertyName = null,
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);

            var info7 = new JsonPropertyInfoValues<Expr>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Field),
                Converter = null,
                Getter = static obj => ((Field)obj).Aggregate,
                Setter = static (obj, value) => ((Field)obj).Aggregate = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Aggregate",
                JsonPropertyName = null,
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo<Expr>(options, info7);

            var info8 = new JsonPropertyInfoValues<Expr>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Field),
                Converter = null,
                Getter = static obj => ((Field)obj).Format,
                Setter = static (obj, value) => ((Field)obj).Format = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Format",
                JsonPropertyName = null,
            };

            properties[8] = JsonMetadataServices.CreatePropertyInfo<Expr>(options, info8);

            var info9 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Field),
                Converter = null,
                Getter = static obj => ((Field)obj).Unique,
                Setter = static (obj, value) => ((Field)obj).Unique = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Unique",
                JsonPropertyName = null,
            };

            properties[9] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info9);

            return properties;
        }

        private void FieldSerializeHandler(Utf8JsonWriter writer, Field? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_type, value.Type);
            writer.WritePropertyName(PropName_formula);
            SQLArraySerializeHandler(writer, value.Formula);
            writer.WriteBoolean(PropName_notNull, value.NotNull);
            writer.WriteBoolean(PropName_autoIncrement, value.AutoIncrement);
            writer.WriteBoolean(PropName_isArray, value.IsArray);
            writer.WriteString(PropName_default, value.Default);
            writer.WritePropertyName(PropName_aggregate);
            ExprSerializeHandler(writer, value.Aggregate);
            writer.WritePropertyName(PropName_format);
            ExprSerializeHandler(writer, value.Format);
            writer.WriteBoolean(PropName_unique, value.Unique);

            writer.WriteEndObject();
        }

        public JsonTypeInfo<Index> Index
        {
            get => _Index ??= (JsonTypeInfo<Index>)Options.GetTypeInfo(typeof(Index));
        }

        private JsonTypeInfo<Index> Create_Index(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Index>(options, out JsonTypeInfo<Index> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<Index>
                {
                    ObjectCreator = () => new Index(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => IndexPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = IndexSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Index>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] IndexPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<Collection<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Index),
                Converter = null,
                Getter = static obj => ((Index)obj).Field,
                Setter = static (obj, value) => ((Index)obj).Field = value!,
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
                DeclaringType = typeof(Index),
                Converter = null,
                Getter = static obj => ((Index)obj).Name,
                Setter = static (obj, value) => ((Index)obj).Name = value!,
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

        private void IndexSerializeHandler(Utf8JsonWriter writer, Index? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_field);
            CollectionStringSerializeHandler(writer, value.Field);
            writer.WriteString(PropName_name, value.Name);

            writer.WriteEndObject();
        }

        public JsonTypeInfo<KeyMap> KeyMap
        {
            get => _KeyMap ??= (JsonTypeInfo<KeyMap>)Options.GetTypeInfo(typeof(KeyMap));
        }

        private JsonTypeInfo<KeyMap> Create_KeyMap(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<KeyMap>(options, out JsonTypeInfo<KeyMap> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<KeyMap>
                {
                    ObjectCreator = () => new KeyMap(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => KeyMapPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = KeyMapSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<KeyMap>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] KeyMapPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(KeyMap),
                Converter = null,
                Getter = static obj => ((KeyMap)obj).FieldName,
                Setter = static (obj, value) => ((KeyMap)obj).FieldName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FieldName",
                JsonPropertyName = null,
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(KeyMap),
                Converter = null,
                Getter = static obj => ((KeyMap)obj).RelatedFieldName,
                Setter = static (obj, value) => ((KeyMap)obj).RelatedFieldName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RelatedFieldName",
                JsonPropertyName = null,
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(KeyMap),
                Converter = null,
                Getter = static obj => ((KeyMap)obj).RelatedFieldNameSpecified,
                Setter = static (obj, value) => ((KeyMap)obj).RelatedFieldNameSpecified = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RelatedFieldNameSpecified",
                JsonPropertyName = null,
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            return properties;
        }

        private void KeyMapSerializeHandler(Utf8JsonWriter writer, KeyMap? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_fieldName, value.FieldName);
            writer.WriteString(PropName_relatedFieldName, value.RelatedFieldName);
            writer.WriteBoolean(PropName_relatedFieldNameSpecified, value.RelatedFieldNameSpecified);

            writer.WriteEndObject();
        }

        public JsonTypeInfo<MemberEntity> MemberEntity
        {
            get => _MemberEntity ??= (JsonTypeInfo<MemberEntity>)Options.GetTypeInfo(typeof(MemberEntity));
        }

        private JsonTypeInfo<MemberEntity> Create_MemberEntity(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<MemberEntity>(options, out JsonTypeInfo<MemberEntity> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<MemberEntity>
                {
                    ObjectCreator = () => new MemberEntity(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MemberEntityPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = MemberEntitySerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<MemberEntity>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] MemberEntityPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[6];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(MemberEntity),
                Converter = null,
                Getter = static obj => ((MemberEntity)obj).Name,
                Setter = static (obj, value) => ((MemberEntity)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(MemberEntity),
                Converter = null,
                Getter = static obj => ((MemberEntity)obj).Alias,
                Setter = static (obj, value) => ((MemberEntity)obj).Alias = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Alias",
                JsonPropertyName = null,
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new JsonPropertyInfoValues<Collection<KeyMap>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(MemberEntity),
                Converter = null,
                Getter = static obj => ((MemberEntity)obj).KeyMap,
                Setter = static (obj, value) => ((MemberEntity)obj).KeyMap = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KeyMap",
                JsonPropertyName = null,
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<Collection<KeyMap>>(options, info2);

            var info3 = new JsonPropertyInfoValues<SQL[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(MemberEntity),
                Converter = null,
                Getter = static obj => ((MemberEntity)obj).Filter,
                Setter = static (obj, value) => ((MemberEntity)obj).Filter = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Filter",
                JsonPropertyName = null,
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<SQL[]>(options, info3);

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(MemberEntity),
                Converter = null,
                Getter = static obj => ((MemberEntity)obj).Mutable,
                Setter = static (obj, value) => ((MemberEntity)obj).Mutable = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mutable",
                JsonPropertyName = null,
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            var info5 = new JsonPropertyInfoValues<MemberEntityJoin>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(MemberEntity),
                Converter = null,
                Getter = static obj => ((MemberEntity)obj).Join,
                Setter = static (obj, value) => ((MemberEntity)obj).Join = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Join",
                JsonPropertyName = null,
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo<MemberEntityJoin>(options, info5);

            return properties;
        }

        private void MemberEntitySerializeHandler(Utf8JsonWriter writer, MemberEntity? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_alias, value.Alias);
            writer.WritePropertyName(PropName_keyMap);
            CollectionKeyMapSerializeHandler(writer, value.KeyMap);
            writer.WritePropertyName(PropName_filter);
            SQLArraySerializeHandler(writer, value.Filter);
            writer.WriteBoolean(PropName_mutable, value.Mutable);
            writer.WritePropertyName(PropName_join);
            JsonSerializer.Serialize(writer, value.Join, MemberEntityJoin);

            writer.WriteEndObject();
        }

        public JsonTypeInfo<MemberEntityJoin> MemberEntityJoin
        {
            get => _MemberEntityJoin ??= (JsonTypeInfo<MemberEntityJoin>)Options.GetTypeInfo(typeof(MemberEntityJoin));
        }

        private JsonTypeInfo<MemberEntityJoin> Create_MemberEntityJoin(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<MemberEntityJoin>(options, out JsonTypeInfo<MemberEntityJoin> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<MemberEntityJoin>(options, ExpandConverter(typeof(MemberEntityJoin), new JsonStringEnumConverter<MemberEntityJoin>(), options, true));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<Relation> Relation
        {
            get => _Relation ??= (JsonTypeInfo<Relation>)Options.GetTypeInfo(typeof(Relation));
        }

        private JsonTypeInfo<Relation> Create_Relation(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Relation>(options, out JsonTypeInfo<Relation> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<Relation>
                {
                    ObjectCreator = () => new Relation(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => RelationPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = RelationSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Relation>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] RelationPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[7];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Relation),
                Converter = null,
                Getter = static obj => ((Relation)obj).Name,
                Setter = static (obj, value) => ((Relation)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<RelationType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Relation),
                Converter = null,
                Getter = static obj => ((Relation)obj).Type,
                Setter = static (obj, value) => ((Relation)obj).Type = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<RelationType>(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Relation),
                Converter = null,
                Getter = static obj => ((Relation)obj).RelatedEntity,
                Setter = static (obj, value) => ((Relation)obj).RelatedEntity = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RelatedEntity",
                JsonPropertyName = null,
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new JsonPropertyInfoValues<Collection<KeyMap>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Relation),
                Converter = null,
                Getter = static obj => ((Relation)obj).KeyMap,
                Setter = static (obj, value) => ((Relation)obj).KeyMap = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KeyMap",
                JsonPropertyName = null,
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<Collection<KeyMap>>(options, info3);

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Relation),
                Converter = null,
                Getter = static obj => ((Relation)obj).CascadeDelete,
                Setter = static (obj, value) => ((Relation)obj).CascadeDelete = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CascadeDelete",
                JsonPropertyName = null,
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            var info5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Relation),
                Converter = null,
                Getter = static obj => ((Relation)obj).CascadeUpdate,
                Setter = static (obj, value) => ((Relation)obj).CascadeUpdate = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CascadeUpdate",
                JsonPropertyName = null,
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

            var info6 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Relation),
                Converter = null,
                Getter = static obj => ((Relation)obj).CascadeSetNull,
                Setter = static (obj, value) => ((Relation)obj).CascadeSetNull = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CascadeSetNull",
                JsonPropertyName = null,
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);

            return properties;
        }

        private void RelationSerializeHandler(Utf8JsonWriter writer, Relation? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_name, value.Name);
            writer.WritePropertyName(PropName_type);
            JsonSerializer.Serialize(writer, value.Type, RelationType);
            writer.WriteString(PropName_relatedEntity, value.RelatedEntity);
            writer.WritePropertyName(PropName_keyMap);
            CollectionKeyMapSerializeHandler(writer, value.KeyMap);
            writer.WriteBoolean(PropName_cascadeDelete, value.CascadeDelete);
            writer.WriteBoolean(PropName_cascadeUpdate, value.CascadeUpdate);
            writer.WriteBoolean(PropName_cascadeSetNull, value.CascadeSetNull);

            writer.WriteEndObject();
        }

        public JsonTypeInfo<RelationType> RelationType
        {
            get => _RelationType ??= (JsonTypeInfo<RelationType>)Options.GetTypeInfo(typeof(RelationType));
        }

        private JsonTypeInfo<RelationType> Create_RelationType(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<RelationType>(options, out JsonTypeInfo<RelationType> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<RelationType>(options, ExpandConverter(typeof(RelationType), new JsonStringEnumConverter<RelationType>(), options, true));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<SQL> SQL
        {
            get => _SQL ??= (JsonTypeInfo<SQL>)Options.GetTypeInfo(typeof(SQL));
        }

        private JsonTypeInfo<SQL> Create_SQL(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<SQL>(options, out JsonTypeInfo<SQL> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<SQL>
                {
                    ObjectCreator = () => new SQL(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SQLPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = SQLSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<SQL>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<NameKeyedCollection<EntityModel>> Create_NameKeyedCollectionEntityModel(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<NameKeyedCollection<EntityModel>>(options, out JsonTypeInfo<NameKeyedCollection<EntityModel>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<NameKeyedCollection<EntityModel>>
                {
                    ObjectCreator = () => new NameKeyedCollection<EntityModel>(),
                    SerializeHandler = NameKeyedCollectionEntityModelSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateICollectionInfo<NameKeyedCollection<EntityModel>, EntityModel>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void NameKeyedCollectionEntityModelSerializeHandler(Utf8JsonWriter writer, NameKeyedCollection<EntityModel>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (EntityModel element in value)
            {
                EntityModelSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<NameKeyedCollection<EntityModelDelegator>> NameKeyedCollectionEntityModelDelegator
        {
            get => _NameKeyedCollectionEntityModelDelegator ??= (JsonTypeInfo<NameKeyedCollection<EntityModelDelegator>>)Options.GetTypeInfo(typeof(NameKeyedCollection<EntityModelDelegator>));
        }

        private JsonTypeInfo<NameKeyedCollection<EntityModelDelegator>> Create_NameKeyedCollectionEntityModelDelegator(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<NameKeyedCollection<EntityModelDelegator>>(options, out JsonTypeInfo<NameKeyedCollection<EntityModelDelegator>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<NameKeyedCollection<EntityModelDelegator>>
                {
                    ObjectCreator = () => new NameKeyedCollection<EntityModelDelegator>(),
                    SerializeHandler = NameKeyedCollectionEntityModelDelegatorSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateICollectionInfo<NameKeyedCollection<EntityModelDelegator>, EntityModelDelegator>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void NameKeyedCollectionEntityModelDelegatorSerializeHandler(Utf8JsonWriter writer, NameKeyedCollection<EntityModelDelegator>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (EntityModelDelegator element in value)
            {
                EntityModelDelegatorSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<NameKeyedCollection<Field>> NameKeyedCollectionField
        {
            get => _NameKeyedCollectionField ??= (JsonTypeInfo<NameKeyedCollection<Field>>)Options.GetTypeInfo(typeof(NameKeyedCollection<Field>));
        }

        private JsonTypeInfo<NameKeyedCollection<Field>> Create_NameKeyedCollectionField(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<NameKeyedCollection<Field>>(options, out JsonTypeInfo<NameKeyedCollection<Field>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<NameKeyedCollection<Field>>
                {
                    ObjectCreator = () => new NameKeyedCollection<Field>(),
                    SerializeHandler = NameKeyedCollectionFieldSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateICollectionInfo<NameKeyedCollection<Field>, Field>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void NameKeyedCollectionFieldSerializeHandler(Utf8JsonWriter writer, NameKeyedCollection<Field>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (Field element in value)
            {
                FieldSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<NameKeyedCollection<Relation>> NameKeyedCollectionRelation
        {
            get => _NameKeyedCollectionRelation ??= (JsonTypeInfo<NameKeyedCollection<Relation>>)Options.GetTypeInfo(typeof(NameKeyedCollection<Relation>));
        }

        private JsonTypeInfo<NameKeyedCollection<Relation>> Create_NameKeyedCollectionRelation(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<NameKeyedCollection<Relation>>(options, out JsonTypeInfo<NameKeyedCollection<Relation>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<NameKeyedCollection<Relation>>
                {
                    ObjectCreator = () => new NameKeyedCollection<Relation>(),
                    SerializeHandler = NameKeyedCollectionRelationSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateICollectionInfo<NameKeyedCollection<Relation>, Relation>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void NameKeyedCollectionRelationSerializeHandler(Utf8JsonWriter writer, NameKeyedCollection<Relation>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (Relation element in value)
            {
                RelationSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<List<EntityModel>> ListEntityModel
        {
            get => _ListEntityModel ??= (JsonTypeInfo<List<EntityModel>>)Options.GetTypeInfo(typeof(List<EntityModel>));
        }

        private JsonTypeInfo<List<EntityModel>> Create_ListEntityModel(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<List<EntityModel>>(options, out JsonTypeInfo<List<EntityModel>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<List<EntityModel>>
                {
                    ObjectCreator = () => new List<EntityModel>(),
                    SerializeHandler = ListEntityModelSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateListInfo<List<EntityModel>, EntityModel>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListEntityModelSerializeHandler(Utf8JsonWriter writer, List<EntityModel>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                EntityModelSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<Collection<Index>> CollectionIndex
        {
            get => _CollectionIndex ??= (JsonTypeInfo<Collection<Index>>)Options.GetTypeInfo(typeof(Collection<Index>));
        }

        private JsonTypeInfo<Collection<Index>> Create_CollectionIndex(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Collection<Index>>(options, out JsonTypeInfo<Collection<Index>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<Collection<Index>>
                {
                    ObjectCreator = () => new Collection<Index>(),
                    SerializeHandler = CollectionIndexSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateIListInfo<Collection<Index>, Index>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void CollectionIndexSerializeHandler(Utf8JsonWriter writer, Collection<Index>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                IndexSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<Collection<KeyMap>> CollectionKeyMap
        {
            get => _CollectionKeyMap ??= (JsonTypeInfo<Collection<KeyMap>>)Options.GetTypeInfo(typeof(Collection<KeyMap>));
        }

        private JsonTypeInfo<Collection<KeyMap>> Create_CollectionKeyMap(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Collection<KeyMap>>(options, out JsonTypeInfo<Collection<KeyMap>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<Collection<KeyMap>>
                {
                    ObjectCreator = () => new Collection<KeyMap>(),
                    SerializeHandler = CollectionKeyMapSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateIListInfo<Collection<KeyMap>, KeyMap>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void CollectionKeyMapSerializeHandler(Utf8JsonWriter writer, Collection<KeyMap>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                KeyMapSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<Collection<MemberEntity>> CollectionMemberEntity
        {
            get => _CollectionMemberEntity ??= (JsonTypeInfo<Collection<MemberEntity>>)Options.GetTypeInfo(typeof(Collection<MemberEntity>));
        }

        private JsonTypeInfo<Collection<MemberEntity>> Create_CollectionMemberEntity(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Collection<MemberEntity>>(options, out JsonTypeInfo<Collection<MemberEntity>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<Collection<MemberEntity>>
                {
                    ObjectCreator = () => new Collection<MemberEntity>(),
                    SerializeHandler = CollectionMemberEntitySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateIListInfo<Collection<MemberEntity>, MemberEntity>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void CollectionMemberEntitySerializeHandler(Utf8JsonWriter writer, Collection<MemberEntity>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                MemberEntitySerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<Collection<Unique>> CollectionUnique
        {
            get => _CollectionUnique ??= (JsonTypeInfo<Collection<Unique>>)Options.GetTypeInfo(typeof(Collection<Unique>));
        }

        private JsonTypeInfo<Collection<Unique>> Create_CollectionUnique(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Collection<Unique>>(options, out JsonTypeInfo<Collection<Unique>> jsonTypeInfo))
            {
                var info = new JsonCollectionInfoValues<Collection<Unique>>
                {
                    ObjectCreator = () => new Collection<Unique>(),
                    SerializeHandler = CollectionUniqueSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateIListInfo<Collection<Unique>, Unique>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void CollectionUniqueSerializeHandler(Utf8JsonWriter writer, Collection<Unique>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Count; i++)
            {
                UniqueSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<Collection<ViewLink>> CollectionViewLink
        {
            get => _CollectionViewLink ??= (JsonTypeInfo<Collection<ViewLink>>)Options.GetTypeInfo(typeof(Collection<ViewLink>));
        }
    }
}
