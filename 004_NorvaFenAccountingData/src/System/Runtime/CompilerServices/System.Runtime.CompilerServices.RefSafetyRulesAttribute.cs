/*
 * Declares a module-level attribute, one per module, holding an integer version.
 */
namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage (System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
        /// <summary>
        /// Assigned only by the constructor and readonly afterwards.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute (int version) => this.Version = version;
    }
}
