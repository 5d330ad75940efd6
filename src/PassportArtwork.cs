/*
 * Decodes three PNGs embedded in the assembly into textures and builds a nine-slice sprite from
 * one of them. The object owns all four Unity objects and destroys them in Dispose. Construction
 * is all-or-nothing: a failure destroys whatever was already created, then rethrows.
 */
using System;
using System.IO;
using UnityEngine;

namespace EmotePersonalityOverhaul;

// The passport's drawn textures, read from the assembly's embedded resources.
internal sealed class PassportArtwork : IDisposable
{
    internal readonly Texture2D Spread;
    internal readonly Texture2D Categories;
    private readonly Texture2D roundedTexture;
    internal readonly Sprite Rounded;

    internal PassportArtwork()
    {
        try
        {
            Spread = Read("spread");
            Categories = Read("categories");
            roundedTexture = Read("rounded");
            // 200 pixels per unit, a centred pivot, and a 28-pixel border on every side, so the
            // corners keep their size when the sprite is stretched.
            Rounded = Sprite.Create(roundedTexture, new Rect(0, 0, roundedTexture.width, roundedTexture.height),
                new Vector2(0.5f, 0.5f), 200, 0, SpriteMeshType.FullRect, new Vector4(28, 28, 28, 28));
        }
        catch
        {
            // Dispose skips fields that are still null, so the part left by a failed Read is
            // released before the exception continues.
            Dispose();
            throw;
        }
    }

    private static Texture2D Read(string name)
    {
        using Stream stream = typeof(PassportArtwork).Assembly.GetManifestResourceStream("Passport." + name + ".png");
        using var buffer = new MemoryStream();
        if (stream == null) throw new InvalidDataException("Missing passport art: " + name);
        stream.CopyTo(buffer);
        // The 2×2 size is a placeholder that LoadImage replaces with the image's own; passing true
        // marks the texture non-readable after upload.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(buffer.ToArray(), true))
        {
            // The texture is destroyed on a decode failure, so the exception doesn't leave an
            // orphaned Unity object.
            UnityEngine.Object.Destroy(texture);
            throw new InvalidDataException("Could not decode passport art: " + name);
        }
        texture.name = "Passport " + name;
        // Clamping stops edge pixels from sampling the opposite border when the nine-slice or a UV
        // sub-rectangle reaches the edge.
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        return texture;
    }

    public void Dispose()
    {
        if (Rounded) UnityEngine.Object.Destroy(Rounded);
        if (roundedTexture) UnityEngine.Object.Destroy(roundedTexture);
        if (Categories) UnityEngine.Object.Destroy(Categories);
        if (Spread) UnityEngine.Object.Destroy(Spread);
    }
}
