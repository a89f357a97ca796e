/*
 * Unit-of-measure and primary/secondary value-type enums for converters.
 */
using TortaVan.Archive;
using System;

namespace TortaVan.Converters {
  public enum Units { None, V, A, Deg, Hz, HzPerSec, W, Var, VA }

  public enum ValueType { Primary, Secondary }
}
