/*
 * Holds one model mapping: a source, a name and an optional alias.
 */
namespace TalroLia.Entity.Api.Config
{
    public class EntityModelMapping
    {
        public string Source { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
    }
}
