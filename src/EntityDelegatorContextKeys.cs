/*
 * Shares the CurrentUser key string so every caller spells it the same way.
 */
namespace TalroLia.Entity.Api
{
  public static class EntityDelegatorContextKeys
  {
    public const string CurrentUser = "ibis.current_user";
  }
}
