using System;
using System.Collections.Generic;

namespace TalroLia.Entity.Api
{
  public interface IEntityDelegatorContext
  {
    /// <summary>
    /// current request parameters.
    /// </summary>
    IReadOnlyDictionary<string, string> Values { get; }
    /// <summary>
    /// Merge an existing request values.
    /// </summary>
    /// <param name="values"></param>
    void Merge(IReadOnlyDictionary<string, string> values);
    /// <summary>
    /// The returned handle should be disposed to end the scope that these values apply to.
    /// </summary>
    IDisposable BeginScope(IReadOnlyDictionary<string, string> values);
  }
}
