/*
 * Declares two empty internal attribute classes, EmbeddedAttribute and IsReadOnlyAttribute, in the
 * namespaces where the compiler expects them.
 */
using System;
using System.Runtime.CompilerServices;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : Attribute { }
}
