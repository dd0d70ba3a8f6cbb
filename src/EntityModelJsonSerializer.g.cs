namespace TalroLia.Entity.Api {
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using System.Text.Encodings.Web;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using TalroLia.Entity.Types;
    using TalroLia.Util.Types;
    using Index = TalroLia.Entity.Types.Index;
    
    
    public partial class EntityModelJsonContext : JsonSerializerContext, IJsonTypeInfoResolver {
        
        private JsonTypeInfo<Collection<ViewLink>> Create_CollectionViewLink(JsonSerializerOptions options) {
            if ((!(TryGetTypeInfoForRuntimeCustomConverter<Collection<ViewLink>>(options, out JsonTypeInfo<Collection<ViewLink>> jsonTypeInfo) == true))) {
                JsonCollectionInfoValues<Collection<ViewLink>> objectInfo = new JsonCollectionInfoValues<Collection<ViewLink>>() {
                    ObjectCreator = () => {
                            return new Collection<ViewLink>();
                        },
                    SerializeHandler = CollectionViewLinkSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateIListInfo<Collection<ViewLink>, ViewLink>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private void CollectionViewLinkSerializeHandler(Utf8JsonWriter writer, Collection<ViewLink> value) {
            if ((value == null)) {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; (i < value.Count); i++) {
                this.ViewLinkSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
        
        public JsonTypeInfo<Collection<string>> CollectionString {
            get {
                return (this._CollectionString ?? (this._CollectionString = ((JsonTypeInfo<Collection<string>>)(this.Options.GetTypeInfo(typeof(Collection<string>))))));
            }
        }
        
        private JsonTypeInfo<Collection<string>> Create_CollectionString(JsonSerializerOptions options) {
            if ((!(TryGetTypeInfoForRuntimeCustomConverter<Collection<string>>(options, out JsonTypeInfo<Collection<string>> jsonTypeInfo) == true))) {
                JsonCollectionInfoValues<Collection<string>> objectInfo = new JsonCollectionInfoValues<Collection<string>>() {
                    ObjectCreator = () => {
                            return new Collection<string>();
                        },
                    SerializeHandler = this.CollectionStringSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateIListInfo<Collection<string>, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private void CollectionStringSerializeHandler(Utf8JsonWriter writer, Collection<string> value) {
            if ((value == null)) {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; (i < value.Count); i++) {
                writer.WriteStringValue(value[i]);
            }
            writer.WriteEndArray();
        }
        
        public JsonTypeInfo<DateTime> DateTime {
            get {
                return (this._DateTime ?? (this._DateTime = ((JsonTypeInfo<DateTime>)(this.Options.GetTypeInfo(typeof(DateTime))))));
            }
        }
        
        private JsonTypeInfo<DateTime> Create_DateTime(JsonSerializerOptions options) {
            if ((!(TryGetTypeInfoForRuntimeCustomConverter<DateTime>(options, out JsonTypeInfo<DateTime> jsonTypeInfo) == true))) {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<DateTime>(options, JsonMetadataServices.DateTimeConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        public JsonTypeInfo<string> String {
            get {
                return (this._String ?? (this._String = ((JsonTypeInfo<string>)(this.Options.GetTypeInfo(typeof(string))))));
            }
        }
        
        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options) {
            if ((!(TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo) == true))) {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        public JsonTypeInfo<string[]> StringArray {
            get {
                return (this._StringArray ?? (this._StringArray = ((JsonTypeInfo<string[]>)(this.Options.GetTypeInfo(typeof(string[]))))));
            }
        }
        
        private JsonTypeInfo<string[]> Create_StringArray(JsonSerializerOptions options) {
            if ((!(TryGetTypeInfoForRuntimeCustomConverter<string[]>(options, out JsonTypeInfo<string[]> jsonTypeInfo) == true))) {
                JsonCollectionInfoValues<string[]> objectInfo = new JsonCollectionInfoValues<string[]>() {
                    ObjectCreator = null,
                    SerializeHandler = this.StringArraySerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        
        private void StringArraySerializeHandler(Utf8JsonWriter writer, string[] value) {
            if ((value == null)) {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; (i < value.Length); i++) {
                writer.WriteStringValue(value[i]);
            }
            writer.WriteEndArray();
        }
        
        private static readonly JsonSerializerOptions s_defaultOptions = new() {
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
        };

        public static EntityModelJsonContext Default { get; } = new(new JsonSerializerOptions(s_defaultOptions));
        
        /// <summary>
        /// The serializerOptions configured for this context.
        /// </summary>
        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Initializes a new instance of the context without bound options.
        /// </summary>
        public EntityModelJsonContext() : 
                base(null) {
        }
        
        /// <summary>
        /// Initializes a new instance of the context bound to the given options.
        /// </summary>
        public EntityModelJsonContext(JsonSerializerOptions options) : 
                base(options) {
        }
        
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo) {
            JsonConverter converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if ((converter != null)) {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }
            jsonTypeInfo = null;
            return false;
        }
        
        private static JsonConverter GetRuntimeConverterForType(Type type, JsonSerializerOptions options) {
            for (int i = 0; (i < options.Converters.Count); i++) {
                JsonConverter localConverter = options.Converters[i];
                if ((localConverter != null)) {
                    if (localConverter.CanConvert(type)) {
                        return ExpandConverter(type, localConverter, options, validateCanConvert: false);
                    }
                }
            }
            return null;
        }
        
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true) {
            if ((validateCanConvert && !converter.CanConvert(type))) {
                throw new InvalidOperationException(string.Format("The converter \'{0}\' is not compatible with the type \'{1}\'.", converter.GetType(), type));
            }
            JsonConverterFactory factory = (converter as JsonConverterFactory);
            if ((factory != null)) {
                converter = factory.CreateConverter(type, options);
                if (((converter == null) 
                            || (converter is JsonConverterFactory))) {
                    throw new InvalidOperationException(string.Format("The converter \'{0}\' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }
            return converter;
        }
        
        /// <summary>Gets the JsonTypeInfo for a given type using the cached serialization metadata in the optionally provided JsonSerializerOptions instance.</summary>
        /// <param name="type">The type to resolve metadata about.</param>
        /// <returns>Resolved JsonTypeInfo or null, if <paramref name="type">type</paramref> is not serializable.</returns>
        public override JsonTypeInfo GetTypeInfo(Type type) {
            this.Options.TryGetTypeInfo(type, out JsonTypeInfo info);
            return info;
        }
        
        JsonTypeInfo IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options) {
            if ((type == typeof(bool))) {
                return this.Create_Boolean(options);
            }
            if ((type == typeof(Attr))) {
                return this.Create_Attr(options);
            }
            if ((type == typeof(EntityModel))) {
                return this.Create_EntityModel(options);
            }
            if ((type == typeof(EntityModelDelegator))) {
                return this.Create_EntityModelDelegator(options);
            }
            if ((type == typeof(Expr))) {
                return this.Create_Expr(options);
            }
            if ((type == typeof(Field))) {
                return this.Create_Field(options);
            }
            if ((type == typeof(Index))) {
                return this.Create_Index(options);
            }
            if ((type == typeof(KeyMap))) {
                return this.Create_KeyMap(options);
            }
            if ((type == typeof(MemberEntity))) {
                return this.Create_MemberEntity(options);
            }
            if ((type == typeof(MemberEntityJoin))) {
                return this.Create_MemberEntityJoin(options);
            }
            if ((type == typeof(Relation))) {
                return this.Create_Relation(options);
            }
            if ((type == typeof(RelationType))) {
                return this.Create_RelationType(options);
            }
            if ((type == typeof(SQL))) {
                return this.Create_SQL(options);
            }
            if ((type == typeof(SQL[]))) {
                return this.Create_SQLArray(options);
            }
            if ((type == typeof(Unique))) {
                return this.Create_Unique(options);
            }
            if ((type == typeof(ViewDef))) {
                return this.Create_ViewDef(options);
            }
            if ((type == typeof(ViewLink))) {
                return this.Create_ViewLink(options);
            }
            if ((type == typeof(ViewLinkJoin))) {
                return this.Create_ViewLinkJoin(options);
            }
            if ((type == typeof(NameKeyedCollection<EntityModel>))) {
                return this.Create_NameKeyedCollectionEntityModel(options);
            }
            if ((type == typeof(NameKeyedCollection<EntityModelDelegator>))) {
                return this.Create_NameKeyedCollectionEntityModelDelegator(options);
            }
            if ((type == typeof(NameKeyedCollection<Field>))) {
                return this.Create_NameKeyedCollectionField(options);
            }
            if ((type == typeof(NameKeyedCollection<Relation>))) {
                return this.Create_NameKeyedCollectionRelation(options);
            }
            if ((type == typeof(System.Collections.Generic.List<EntityModel>))) {
                return this.Create_ListEntityModel(options);
            }
            if ((type == typeof(Collection<Index>))) {
                return this.Create_CollectionIndex(options);
            }
            if ((type == typeof(Collection<KeyMap>))) {
                return this.Create_CollectionKeyMap(options);
            }
            if ((type == typeof(Collection<MemberEntity>))) {
                return this.Create_CollectionMemberEntity(options);
            }
            if ((type == typeof(Collection<Unique>))) {
                return this.Create_CollectionUnique(options);
            }
            if ((type == typeof(Collection<ViewLink>))) {
                return this.Create_CollectionViewLink(options);
            }
            if ((type == typeof(Collection<string>))) {
                return this.Create_CollectionString(options);
            }
            if ((type == typeof(DateTime))) {
                return this.Create_DateTime(options);
            }
            if ((type == typeof(string))) {
                return this.Create_String(options);
            }
            if ((type == typeof(string[]))) {
                return this.Create_StringArray(options);
            }
            return null;
        }
        
        private static readonly JsonEncodedText PropName_field = JsonEncodedText.Encode("field");
        
        private static readonly JsonEncodedText PropName_typeEntityRelation = JsonEncodedText.Encode("typeEntityRelation");
        
        private static readonly JsonEncodedText PropName_typeEntity = JsonEncodedText.Encode("typeEntity");
        
        private static readonly JsonEncodedText PropName_relation = JsonEncodedText.Encode("relation");
        
        private static readonly JsonEncodedText PropName_primaryKey = JsonEncodedText.Encode("primaryKey");
        
        private static readonly JsonEncodedText PropName_primaryKeySpecified = JsonEncodedText.Encode("primaryKeySpecified");
        
        private static readonly JsonEncodedText PropName_isView = JsonEncodedText.Encode("isView");
        
        private static readonly JsonEncodedText PropName_viewDef = JsonEncodedText.Encode("viewDef");
        
        private static readonly JsonEncodedText PropName_memberEntity = JsonEncodedText.Encode("memberEntity");
        
        private static readonly JsonEncodedText PropName_viewLink = JsonEncodedText.Encode("viewLink");
        
        private static readonly JsonEncodedText PropName_attr = JsonEncodedText.Encode("attr");
        
        private static readonly JsonEncodedText PropName_index = JsonEncodedText.Encode("index");
        
        private static readonly JsonEncodedText PropName_unique = JsonEncodedText.Encode("unique");
        
        private static readonly JsonEncodedText PropName_name = JsonEncodedText.Encode("name");
        
        private static readonly JsonEncodedText PropName_description = JsonEncodedText.Encode("description");
        
        private static readonly JsonEncodedText PropName_author = JsonEncodedText.Encode("author");
        
        private static readonly JsonEncodedText PropName_version = JsonEncodedText.Encode("version");
        
        private static readonly JsonEncodedText PropName_copyright = JsonEncodedText.Encode("copyright");
        
        private static readonly JsonEncodedText PropName_lastUpdate = JsonEncodedText.Encode("lastUpdate");
        
        private static readonly JsonEncodedText PropName_common = JsonEncodedText.Encode("common");
        
        private static readonly JsonEncodedText PropName_isMaterialized = JsonEncodedText.Encode("isMaterialized");
        
        private static readonly JsonEncodedText PropName_needsId = JsonEncodedText.Encode("needsId");
        
        private static readonly JsonEncodedText PropName_alias = JsonEncodedText.Encode("alias");
        
        private static readonly JsonEncodedText PropName_models = JsonEncodedText.Encode("models");
        
        private static readonly JsonEncodedText PropName_type = JsonEncodedText.Encode("type");
        
        private static readonly JsonEncodedText PropName_formula = JsonEncodedText.Encode("formula");
        
        private static readonly JsonEncodedText PropName_notNull = JsonEncodedText.Encode("notNull");
        
        private static readonly JsonEncodedText PropName_autoIncrement = JsonEncodedText.Encode("autoIncrement");
        
        private static readonly JsonEncodedText PropName_isArray = JsonEncodedText.Encode("isArray");
        
        private static readonly JsonEncodedText PropName_default = JsonEncodedText.Encode("default");
        
        private static readonly JsonEncodedText PropName_aggregate = JsonEncodedText.Encode("aggregate");
        
        private static readonly JsonEncodedText PropName_format = JsonEncodedText.Encode("format");
        
        private static readonly JsonEncodedText PropName_fieldName = JsonEncodedText.Encode("fieldName");
        
        private static readonly JsonEncodedText PropName_relatedFieldName = JsonEncodedText.Encode("relatedFieldName");
        
        private static readonly JsonEncodedText PropName_relatedFieldNameSpecified = JsonEncodedText.Encode("relatedFieldNameSpecified");
        
        private static readonly JsonEncodedText PropName_keyMap = JsonEncodedText.Encode("keyMap");
        
        private static readonly JsonEncodedText PropName_filter = JsonEncodedText.Encode("filter");
        
        private static readonly JsonEncodedText PropName_mutable = JsonEncodedText.Encode("mutable");
        
        private static readonly JsonEncodedText PropName_join = JsonEncodedText.Encode("join");
        
        private static readonly JsonEncodedText PropName_relatedEntity = JsonEncodedText.Encode("relatedEntity");
        
        private static readonly JsonEncodedText PropName_cascadeDelete = JsonEncodedText.Encode("cascadeDelete");
        
        private static readonly JsonEncodedText PropName_cascadeUpdate = JsonEncodedText.Encode("cascadeUpdate");
        
        private static readonly JsonEncodedText PropName_cascadeSetNull = JsonEncodedText.Encode("cascadeSetNull");
        
        private static readonly JsonEncodedText PropName_text = JsonEncodedText.Encode("text");
        
        private static readonly JsonEncodedText PropName_order = JsonEncodedText.Encode("order");
        
        private static readonly JsonEncodedText PropName_relatedAlias = JsonEncodedText.Encode("relatedAlias");
    }
}
#pragma warning restore
