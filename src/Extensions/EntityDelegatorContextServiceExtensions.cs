/*
 * Registers IEntityDelegatorContext as a singleton. Its factory runs once, on first resolution: it
 * creates the context and passes it to EntityDelegatorContextAccessor.Register before returning
 * it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace TalroLia.Entity.Api.Extensions
{
  public static class EntityDelegatorContextServiceExtensions
  {
    /// <summary>
    /// 可通过 Services.AddEntityDelegatorContext 添加 <see cref="IEntityDelegatorContext"/> 服务。
    /// </summary>
    public static IServiceCollection AddEntityDelegatorContext(this IServiceCollection services)
    {
      services.AddSingleton<IEntityDelegatorContext>(provider =>
      {
        var ctx = new EntityDelegatorContext();
        EntityDelegatorContextAccessor.Register(ctx);

        return ctx;
      });

      return services;
    }
  }
}
