using System;
using System.IO;
using UnityEngine;

namespace ValhallaMenuCompanion
{
/// <summary>
/// Loads the user's .png/.jpg files within the bounds the settings promise. Failures return null
/// with a short reason the caller logs in parentheses.
/// </summary>
internal static class ImageLoader
{
    private const long MaxFileBytes = 16L * 1024 * 1024;
    private const long MaxPixels = 16L * 1024 * 1024;

    internal static Texture2D TryLoad(string path, out string reason)
    {
        reason = null;
        if (!IsImageFile(path))
        {
            reason = "not a .png or .jpg file";
            return null;
        }
        byte[] bytes;
        try
        {
            // The size is checked before reading, so a huge file is never pulled into memory.
            if (new FileInfo(path).Length > MaxFileBytes)
            {
                reason = "file larger than 16 MiB";
                return null;
            }
            bytes = File.ReadAllBytes(path);
        }
        catch (IOException ex) { reason = ex.Message; return null; }
        catch (UnauthorizedAccessException ex) { reason = ex.Message; return null; }

        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        bool decoded;
        try { decoded = ImageConversion.LoadImage(texture, bytes); }
        catch (Exception) { decoded = false; }
        if (!decoded)
        {
            UnityEngine.Object.Destroy(texture);
            reason = "could not decode the image";
            return null;
        }
        // Only known after decoding: the pixel count bounds the GPU memory one image may take.
        if ((long)texture.width * texture.height > MaxPixels)
        {
            UnityEngine.Object.Destroy(texture);
            reason = "image larger than 16 megapixels";
            return null;
        }
        texture.name = Path.GetFileName(path);
        return texture;
    }

    // The files the settings promise to read: .png and .jpg/.jpeg, in any letter case.
    internal static bool IsImageFile(string path)
    {
        string extension = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
        return extension == ".png" || extension == ".jpg" || extension == ".jpeg";
    }

    internal static Sprite MakeSprite(Texture2D texture, string name)
    {
        if (texture == null) return null;
        try
        {
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            if (sprite != null) sprite.name = name;
            return sprite;
        }
        catch (Exception) { return null; }
    }
}
}
