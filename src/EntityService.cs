/*
 * Hands out entity delegators by origin and optional alias, caching each one per instance. The
 * constructor first loads every configured group with data access built from that group's named
 * data source. Recheck rechecks a delegator's data source and fingerprints its models.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TalroLia.Entity.Api.Config;
using TalroLia.Entity.Types;
using TalroLia.Util.Logger;
using TalroLia.Util.Types;
using Microsoft.Extensions.Options;

namespace TalroLia.Entity.Api;

public class EntityService : IEntityService
{
    private readonly IDictionary<string, IEntityDelegator> cache =
        new Dictionary<string, IEntityDelegator>();

    public EntityService(IOptions<EntityOptions> options,
                         IDataAccessBuilder dataAccessBuilder)
    {
        DataAccess.ShowSql = options.Value.ShowSql;
        foreach (var group in options.Value.Groups) {
            var dataSource = options.Value.DataSources.FirstOrDefault(x => x.Name == group.DataSource);
            var dataAccess = dataAccessBuilder.Build(dataSource);
            EntityDelegatorGroup.LoadGroupConfig(group, dataSource, dataAccess);
        }
    }

    public IEntityDelegator GetDelegator(string origin, string alias = null)
    {
        // A null alias and "public" both resolve to the origin's own delegator.
        bool ispublic = alias == "public" || alias == null;

        // For example, origin "Order" with alias "audit" gives the key "Order [audit]".
        var key = ispublic ? origin : origin + " [" + alias + "]";

        if (!cache.TryGetValue(key, out var result)) {

        if (ispublic) {
            cache[key] = result = EntityDelegator.GetDelegator(origin);
        } else {
            // The clone must exist before the lookup, which fetches it by the composite key.
            EntityDelegatorGroup.CloneDelegator(origin, alias);
            cache[key] = result = EntityDelegator.GetDelegator(key);
        }

        }

        return result;
    }

    public string Recheck(string origin, string alias = null)
    {
        var ed = GetDelegator(origin, alias);
        if (ed == null)
            return null;

        EntityDelegator.CheckDataSource(ed.Name, false, false);

        // This is an MD5 of the JSON-serialized models, so equal hashes mean equal serialized
        // models.
        return JsonSerializer.Serialize(ed.EntityModels,
                   EntityModelJsonContext.Default.Options).ComputeMd5Hash();
    }
}
