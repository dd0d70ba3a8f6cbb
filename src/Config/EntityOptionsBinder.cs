/*
 * Builds an EntityOptions tree by hand from the "EntityOptions" configuration section.
 * BindEntityOptions walks the Groups and DataSources children. Each group goes through
 * BindEntityGroupOptions, which calls BindEntityGroupModelConfig, which in turn calls
 * BindEntityModelMapping. Each data source goes through BindDataSourceOptions and BindFieldType.
 * Every list is created empty before it is filled, so a missing section leaves an empty list
 * rather than null. Most strings missing from configuration become empty strings; the ignore and
 * conflict strings, Alias, AutoType and AutoMethod stay null. The methods share no state.
 */
using System.Collections.Generic;
using TalroLia.Entity.Types;
using Microsoft.Extensions.Configuration;

namespace TalroLia.Entity.Api.Config
{
    public static class EntityOptionsBinder
    {
        /// <summary>
        /// 从配置文件中读取 EntityOptions 的配置节
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static EntityOptions BindEntityOptions(IConfiguration configuration)
        {
            // GetSection does not return null: if "EntityOptions" is missing, the result has no
            // groups, no data sources and ShowSql set to false.
            var entityOptionsSection = configuration.GetSection("EntityOptions");
            // ShowSql falls back to false when the key is absent, but a value that cannot be
            // converted to bool makes GetValue throw.
            var options = new EntityOptions
            {
                ShowSql = entityOptionsSection.GetValue<bool>("ShowSql", false),
                Groups = new List<EntityGroupOptions>(),
                DataSources = new List<DataSourceOptions>()
            };

            // 读取 Groups 配置节
            var groupsSection = entityOptionsSection.GetSection("Groups");
            // Array entries come back in index order, so a Groups array of three objects yields
            // three groups in the same order. A missing section simply has no children, so no
            // Exists check is needed.
            foreach (var groupSection in groupsSection.GetChildren())
            {
                var groupOptions = BindEntityGroupOptions(groupSection);
                options.Groups.Add(groupOptions);
            }

            // 读取 DataSources 配置节
            var dataSourcesSection = entityOptionsSection.GetSection("DataSources");
            // Data sources are bound independently of the groups; nothing here links a group's
            // DataSource value to these entries.
            foreach (var dataSourceSection in dataSourcesSection.GetChildren())
            {
                var dataSourceOptions = BindDataSourceOptions(dataSourceSection);
                options.DataSources.Add(dataSourceOptions);
            }

            return options;
        }

        /// <summary>
        /// 从配置文件中读取 EntityGroupOptions 的配置节
        /// </summary>
        /// <param name="groupSection"></param>
        /// <returns></returns>
        public static EntityGroupOptions BindEntityGroupOptions(IConfigurationSection groupSection)
        {
            // Name, DataSource and ConnectionString become empty strings when absent, never null.
            // UseId defaults to false.
            var groupOptions = new EntityGroupOptions
            {
                Name = groupSection.GetValue<string>("Name") ?? string.Empty,
                DataSource = groupSection.GetValue<string>("DataSource") ?? string.Empty,
                ConnectionString = groupSection.GetValue<string>("ConnectionString") ?? string.Empty,
                IgnoreOnCheck = groupSection.GetValue<string>("IgnoreOnCheck"),
                IgnoreOnNotify = groupSection.GetValue<string>("IgnoreOnNotify"),
                DisableOnConflict = groupSection.GetValue<string>("DisableOnConflict"),
                UseId = groupSection.GetValue<bool>("UseId", false),
                PreCheck = new List<string>(),
                PostCheck = new List<string>(),
                Models = new List<EntityGroupModelConfig>()
            };

            // 读取 PreCheck 配置节
            var preCheckSection = groupSection.GetSection("PreCheck");
            // The Exists check only skips the loop; without it, GetChildren returns nothing and
            // PreCheck stays empty anyway.
            if (preCheckSection.Exists())
            {
                foreach (var item in preCheckSection.GetChildren())
                {
                    // Each element's own Value is taken, and an element written as an object has
                    // no Value, so it adds an empty string. For example, PreCheck ["a","b"] gives
                    // ["a","b"].
                    groupOptions.PreCheck.Add(item.Value ?? string.Empty);
                }
            }

            // 读取 PostCheck 配置节
            var postCheckSection = groupSection.GetSection("PostCheck");
            if (postCheckSection.Exists())
            {
                foreach (var item in postCheckSection.GetChildren())
                {
                    // Follows the PreCheck rule: one string per child, and an empty string when
                    // the child has no scalar value.
                    groupOptions.PostCheck.Add(item.Value ?? string.Empty);
                }
            }

            // 读取 Models 配置节
            var modelsSection = groupSection.GetSection("Models");
            if (modelsSection.Exists())
            {
                foreach (var modelSection in modelsSection.GetChildren())
                {
                    // Each model is bound by BindEntityGroupModelConfig, so models and their
                    // mappings get the same empty-list and empty-string defaults.
                    var modelConfig = BindEntityGroupModelConfig(modelSection);
                    groupOptions.Models.Add(modelConfig);
                }
            }

            return groupOptions;
        }

        /// <summary>
        /// 从配置文件中读取 EntityGroupModelConfig 的配置节
        /// </summary>
        /// <param name="modelSection"></param>
        /// <returns></returns>
        public static EntityGroupModelConfig BindEntityGroupModelConfig(IConfigurationSection modelSection)
        {
            // Path becomes an empty string when missing. Mappings starts empty, so a model without
            // a Mappings section still has a usable list.
            var modelConfig = new EntityGroupModelConfig
            {
                Path = modelSection.GetValue<string>("Path") ?? string.Empty,
                Mappings = new List<EntityModelMapping>()
            };

            // 读取 Mappings 配置节
            var mappingsSection = modelSection.GetSection("Mappings");
            if (mappingsSection.Exists())
            {
                foreach (var mappingSection in mappingsSection.GetChildren())
                {
                    var mappingOptions = BindEntityModelMapping(mappingSection);
                    modelConfig.Mappings.Add(mappingOptions);
                }
            }

            return modelConfig;
        }

        /// <summary>
        /// 从配置文件中读取 EntityModelMapping 的配置节
        /// </summary>
        /// <param name="mappingSection"></param>
        /// <returns></returns>
        public static EntityModelMapping BindEntityModelMapping(IConfigurationSection mappingSection)
        {
            // Source and Name default to empty strings, but Alias stays null, so a missing alias
            // remains distinguishable from an empty one.
            return new EntityModelMapping
            {
                Source = mappingSection.GetValue<string>("Source") ?? string.Empty,
                Name = mappingSection.GetValue<string>("Name") ?? string.Empty,
                Alias = mappingSection.GetValue<string>("Alias")
            };
        }

        /// <summary>
        /// 从配置文件中读取 DataSourceOptions 的配置节
        /// </summary>
        /// <param name="dataSourceSection"></param>
        /// <returns></returns>
        public static DataSourceOptions BindDataSourceOptions(IConfigurationSection dataSourceSection)
        {
            // Name and DataAccess become empty strings when missing; FieldTypes starts empty and
            // is filled from the child sections.
            var dataSourceOptions = new DataSourceOptions
            {
                Name = dataSourceSection.GetValue<string>("Name") ?? string.Empty,
                DataAccess = dataSourceSection.GetValue<string>("DataAccess") ?? string.Empty,
                FieldTypes = new List<FieldType>()
            };

            // 读取 FieldTypes 配置节
            var fieldTypesSection = dataSourceSection.GetSection("FieldTypes");
            if (fieldTypesSection.Exists())
            {
                foreach (var fieldTypeSection in fieldTypesSection.GetChildren())
                {
                    var fieldType = BindFieldType(fieldTypeSection);
                    dataSourceOptions.FieldTypes.Add(fieldType);
                }
            }

            return dataSourceOptions;
        }

        /// <summary>
        /// 从配置文件中读取 FieldType 的配置节
        /// </summary>
        /// <param name="fieldTypeSection"></param>
        /// <returns></returns>
        public static FieldType BindFieldType(IConfigurationSection fieldTypeSection)
        {
            // Length defaults to 0 and Auto to false when absent, while a non-numeric Length makes
            // GetValue throw instead of falling back. AutoType and AutoMethod stay null when
            // missing.
            return new FieldType
            {
                Name = fieldTypeSection.GetValue<string>("Name") ?? string.Empty,
                SqlType = fieldTypeSection.GetValue<string>("SqlType") ?? string.Empty,
                NetType = fieldTypeSection.GetValue<string>("NetType") ?? string.Empty,
                Length = fieldTypeSection.GetValue<int>("Length", 0),
                Auto = fieldTypeSection.GetValue<bool>("Auto", false),
                AutoType = fieldTypeSection.GetValue<string>("AutoType"),
                AutoMethod = fieldTypeSection.GetValue<string>("AutoMethod")
            };
        }

    }
}
