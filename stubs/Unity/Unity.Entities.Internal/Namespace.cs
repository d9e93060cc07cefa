// Stands in for Unity (Unity.Entities.Internal): the game imports this namespace but calls nothing in it.
namespace Unity.Entities.Internal
{
    /// <summary>Keeps the namespace present in the stand-in so the game's using directive resolves.</summary>
    internal static class NamespaceMarker { }
}
