/*
 * Gets delegators and rechecks by origin; alias is optional and defaults to null.
 */
using TalroLia.Entity.Types;

namespace TalroLia.Entity.Api
{
    public interface IEntityService
    {
        IEntityDelegator GetDelegator(string origin, string alias = null);
        string Recheck(string origin, string alias = null);
    }
}
