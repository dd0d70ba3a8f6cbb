/*
 * Contract for anything that supplies string key-value pairs as a read-only dictionary.
 */
using System.Collections.Generic;

namespace TalroLia.Entity.Api
{
  public interface IEntityDelegatorContextContributor
  {
    IReadOnlyDictionary<string, string> GetValues();
  }  
}
