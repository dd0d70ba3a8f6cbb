#pragma warning disable CS0618

namespace TalroLia.Entity.Api
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.ObjectModel;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using TalroLia.Entity.Api;
    using TalroLia.Entity.Types;
    using TalroLia.Util.Types;
    using Index = TalroLia.Entity.Types.Index;

    /// <summary>
    /// Source-generated JSON serialization context for EntityModel types.
    /// Eliminates runtime reflection for JSON serialization.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false)]
    [JsonSerializable(typeof(NameKeyedCollection<EntityModelDelegator>))]
    [JsonSerializable(typeof(NameKeyedCollection<EntityModel>))]
    [JsonSerializable(typeof(EntityModelDelegator))]
    [JsonSerializable(typeof(List<EntityModel>))]
    [JsonSerializable(typeof(EntityModel))]
    [JsonSerializable(typeof(NameKeyedCollection<Field>))]
    [JsonSerializable(typeof(Field))]
    [JsonSerializable(typeof(NameKeyedCollection<Relation>))]
    [JsonSerializable(typeof(Relation))]
    [JsonSerializable(typeof(KeyMap))]
    [JsonSerializable(typeof(MemberEntity))]
    [JsonSerializable(typeof(ViewLink))]
    [JsonSerializable(typeof(Index))]
    [JsonSerializable(typeof(Unique))]
    [JsonSerializable(typeof(Attr))]
    [JsonSerializable(typeof(ViewDef))]
    [JsonSerializable(typeof(Expr))]
    [JsonSerializable(typeof(SQL))]
    [JsonSerializable(typeof(Collection<string>))]
    [JsonSerializable(typeof(Collection<Index>))]
    [JsonSerializable(typeof(Collection<Unique>))]
    [JsonSerializable(typeof(Collection<MemberEntity>))]
    [JsonSerializable(typeof(Collection<ViewLink>))]
    [JsonSerializable(typeof(Collection<KeyMap>))]
    [JsonSerializable(typeof(RelationType))]
    [JsonSerializable(typeof(MemberEntityJoin))]
    [JsonSerializable(typeof(ViewLinkJoin))]
    public partial class EntityModelJsonContext : JsonSerializerContext
    {
    }
}
