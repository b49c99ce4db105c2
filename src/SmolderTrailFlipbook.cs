/*
 * Animates a renderer through a sprite sheet by rewriting _MainTex_ST in a property block every
 * LateUpdate. SmolderVfxMath.Frame picks the frame from elapsed time, the period and the frame
 * count, which is Frames, or Columns x Rows when Frames is 0.
 */
using UnityEngine;

namespace Solvavan.Smolder {
/// <summary>UV flipbook over a Columns x Rows sprite sheet.</summary>
public sealed class SmolderTrailFlipbook : MonoBehaviour
{
    public int Frames = 0;
    public int Columns = 1, Rows = 1;
    public float Period = 1f;
    private Renderer target;
    private MaterialPropertyBlock properties;
    private float clock = 0f;

    private void Start()
    {
        target = GetComponent<Renderer>();
        properties = new MaterialPropertyBlock();
        ApplyFrame(0);
    }

    private void LateUpdate()
    {
        if (target == null) return;
        clock += Time.deltaTime;
        int total = Frames > 0 ? Frames : Columns * Rows;
        int frame = SmolderVfxMath.Frame(clock, Period, total);
        ApplyFrame(frame);
    }

    private void ApplyFrame(int frame)
    {
        if (target == null) return;
        // Frames run left to right from the top row because V grows upwards. In a 4x2 sheet, frame
        // 5 is column 1 of the bottom row, at offset (0.25, 0).
        properties.SetVector("_MainTex_ST", new Vector4(
            1f / Columns, 1f / Rows, (float)(frame % Columns) / Columns,
            (float)(Rows - 1 - frame / Columns) / Rows));
        target.SetPropertyBlock(properties);
    }
}

}
