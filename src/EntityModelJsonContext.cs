namespace TalroLia.Entity.Api
{
   using TalroLia.Entity.Types;
   using TalroLia.Util.Types;

   using System.Collections.Generic;
   using System.Collections.ObjectModel;
   using System.Text.Json.Serialization;

   [JsonSourceGenerationOptions(
      WriteIndented = false,
      PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
      DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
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
