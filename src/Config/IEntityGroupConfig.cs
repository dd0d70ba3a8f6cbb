/*
 * Contract for one entity group's settings, implemented by EntityGroupOptions with the same
 * properties, so a member added here must be added there too.
 */
using System.Collections.Generic;

namespace TalroLia.Entity.Api.Config
{
    public interface IEntityGroupConfig
    {
        string Name { get; set; }
        string DataSource { get; set; }
        string ConnectionString { get; set; }
        string IgnoreOnCheck { get; set; }
        string IgnoreOnNotify { get; set; }
        string DisableOnConflict { get; set; }
        bool UseId { get; set; }
        List<EntityGroupModelConfig> Models { get; set; }
        List<string> PreCheck { get; set; }
        List<string> PostCheck { get; set; }
    }
}
