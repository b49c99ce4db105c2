/*
 * Loads the skill, passive and portrait sprites from PNG files in Assets/Smolder/Icons, beside the
 * plugin assembly. Initialize must run before any of the static sprite fields are read.
 */
using System.IO;
using UnityEngine;

namespace Solvavan.Smolder;

internal static class SmolderIcons
{
    internal static Sprite Primary;
    internal static Sprite Secondary;
    internal static Sprite Utility;
    internal static Sprite Special;
    internal static Sprite Passive;
    internal static Sprite Portrait;

    internal static void Initialize()
    {
        Primary = Load("q1");
        Secondary = Load("w");
        Utility = Load("e");
        Special = Load("r");
        Passive = Load("passive");
        Portrait = LoadFile("portrait_smolder_ror2.png", true);
    }

    /// <summary>
    /// For example, "w" loads icons_smolder_w.png without mipmaps.
    /// </summary>
    static Sprite Load(string ability) => LoadFile("icons_smolder_" + ability + ".png", false);

    static Sprite LoadFile(string fileName, bool mipmaps)
    {
        string folder = Path.GetDirectoryName(typeof(SmolderPlugin).Assembly.Location);
        string path = Path.Combine(folder, "Assets", "Smolder", "Icons", fileName);
        // LoadImage replaces the initial 2x2 size with the file's own dimensions, so the sprite
        // below spans the whole image.
        Texture2D texture = new Texture2D(
            2, 2, TextureFormat.RGBA32, mipmaps)
        {
            name = "Smolder_" + fileName,
            filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        // Bundled files only; never mutate the game's readable textures.
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
            throw new InvalidDataException(path);
        // Reaching here means decoding succeeded; a missing file throws from ReadAllBytes and
        // undecodable bytes throw with the path, so Initialize never leaves a sprite null.
        return Sprite.Create(texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f), 100f);
    }
}
