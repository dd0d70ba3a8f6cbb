/*
 * Contract for data-source settings, implemented by DataSourceOptions and passed to
 * IDataAccessBuilder.Build.
 */
using System.Collections.Generic;
using TalroLia.Entity.Types;

namespace TalroLia.Entity.Api.Config
{
    public interface IDataSourceConfig
    {
        string Name { get; set; }
        string DataAccess { get; set; }
        List<FieldType> FieldTypes { get; set; }
    }
}
