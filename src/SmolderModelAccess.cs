/*
 * Looks up a body's SmolderAnimation, first under the model transform from its ModelLocator and
 * otherwise anywhere under the body, including inactive objects. It binds the body to the
 * animation before returning it, and returns null if none exists.
 */
using RoR2;

namespace Solvavan.Smolder {
/// <summary>Finds the animation that drives a body's model.</summary>
internal static class SmolderModelAccess
{
    internal static SmolderAnimation AnimationFor(CharacterBody body)
    {
        if (body == null) return null;
        ModelLocator locator = body.GetComponent<ModelLocator>();
        SmolderAnimation result = locator != null && locator.modelTransform != null
            ? locator.modelTransform.GetComponentInChildren<SmolderAnimation>(true) : null;
        if (result == null) result = body.GetComponentInChildren<SmolderAnimation>(true);
        if (result != null) result.BindBody(body);
        return result;
    }
}

}
