/*
 * Root of the entity settings: groups, data sources and a ShowSql flag, which the binder defaults
 * to false.
 */
using System.Collections.Generic;

namespace TalroLia.Entity.Api.Config
{
    public class EntityOptions
    {
        public List<EntityGroupOptions> Groups { get; set; }
        public List<DataSourceOptions> DataSources { get; set; }

        /**
          * 调试的时候，可以打印所有的SQL语句
          */
        public bool ShowSql { get; set; }
    }
}
