/*
 * Declares attribute types the C# compiler recognises, inside this assembly.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : global::System.Attribute;
}

namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute(int version) : global::System.Attribute
    {
        /// <summary>
        /// Module-wide ref safety rules version stored by the compiler.
        /// </summary>
        public readonly int Version = version;
    }
}
