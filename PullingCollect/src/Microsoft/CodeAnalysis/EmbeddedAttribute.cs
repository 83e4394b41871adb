/*
 * Defines an empty, sealed attribute usable on assemblies, modules and type declarations.
 */
using System;

namespace Microsoft.CodeAnalysis {
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
	sealed class EmbeddedAttribute : Attribute { }
}
