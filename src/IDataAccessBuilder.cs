/*
 * Turns one data-source configuration into its IDataAccess instance.
 */
using TalroLia.Entity.Api.Config;

namespace TalroLia.Entity.Api
{
    public interface IDataAccessBuilder
    {
        IDataAccess Build(IDataSourceConfig config);
    }
}
