/*
 * Holds a Type together with an integer Order, both freely settable.
 */
using System;

namespace Quantum.Framework.Core.WebHost;

public class FilertTypeOrder
{
    public int Order { get; set; }
    public Type Type { get; set; }
}
