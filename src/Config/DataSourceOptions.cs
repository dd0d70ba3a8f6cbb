/*
 * Holds the settings for one data source: a required name, a required data-access name and a list
 * of field types.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using TalroLia.Entity.Types;

namespace TalroLia.Entity.Api.Config
{
    public class DataSourceOptions: IDataSourceConfig
    {
        [Required]
        public string Name { get; set; }
        [Required]
        public string DataAccess { get; set; }
        public List<FieldType> FieldTypes { get; set; }
    }
}
