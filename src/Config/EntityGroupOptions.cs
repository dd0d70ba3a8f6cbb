/*
 * Holds one entity group's settings: a required name, data source and connection string, optional
 * ignore and conflict strings, an id flag, pre-check and post-check lists, and models that each
 * have a required path and its mappings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace TalroLia.Entity.Api.Config
{
    public class EntityGroupModelConfig
    {
        [Required]
        public string Path { get; set;} 
        public List<EntityModelMapping> Mappings { get; set; }
    }
    
    public class EntityGroupOptions: IEntityGroupConfig
    {
        [Required]
        public string Name { get; set; }
        [Required]
        public string DataSource { get; set; }
        [Required]
        public string ConnectionString { get; set; }
        /// <summary>
        /// These three strings stay null when the key is absent, while the binder turns the
        /// required strings into empty strings.
        /// </summary>
        public string IgnoreOnCheck { get; set; }
        public string IgnoreOnNotify { get; set; }
        public string DisableOnConflict { get; set; }
        public bool UseId { get; set; }
        public List<string> PreCheck { get; set; }
        public List<string> PostCheck { get; set; }
        public List<EntityGroupModelConfig> Models { get; set; }
    }
}
