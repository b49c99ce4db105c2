/*
 * Each frame, offsets a private copy of the mesh's vertices from their rest positions by two
 * travelling sine waves keyed to each vertex's uv.y, then uploads them and refreshes the bounds;
 * the copy is destroyed with the component.
 */
using UnityEngine;

namespace Solvavan.Smolder
{
    // Ripples the breath mesh along its length; the ripple tapers to zero at both ends.
    public sealed class SmolderBreathSurfaceMotion : MonoBehaviour
    {
        Mesh ownedMesh;
        Vector3[] rest, animated;
        Vector2[] uv; float age;

        void Start() { ownedMesh = GetComponent<MeshFilter>().mesh; ownedMesh.MarkDynamic(); rest = ownedMesh.vertices; animated = new Vector3[rest.Length]; uv = ownedMesh.uv; }
        void LateUpdate()
        {
            if (ownedMesh == null) return;
            age += Time.deltaTime;
            // At uv.y 0.5 the taper peaks at 0.16 sideways and 0.072 vertically; the waves travel
            // at time rates 10 and 8.
            for (int i = 0; i < rest.Length; i++) { float w = uv[i].y; float taper = Mathf.Sin(w * Mathf.PI) * .16f; animated[i] = rest[i] + new Vector3(Mathf.Sin(w*17 + age*10)*taper, Mathf.Sin(w*12 - age*8)*taper*.45f, 0); }
            ownedMesh.vertices = animated;
            ownedMesh.RecalculateBounds();
        }
        void OnDestroy() { if(ownedMesh!=null)Destroy(ownedMesh); }
    }
}
