/*
 * Declares an empty, sealed, internal attribute type with no members.
 */
namespace Microsoft.CodeAnalysis
{
    sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
