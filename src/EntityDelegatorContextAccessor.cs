/*
 * Holds one process-wide context; Register overwrites it, and Current stays null until Register
 * runs.
 */
namespace TalroLia.Entity.Api;

public static class EntityDelegatorContextAccessor
{
    private static IEntityDelegatorContext? current;

    public static IEntityDelegatorContext? Current => current;

    public static void Register(IEntityDelegatorContext context)
    {
        current = context;
    }
}
