/*
 * Defines an internal attribute holding one integer, set once by its constructor.
 */
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Usable only on a module, at most once, and not inherited.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
