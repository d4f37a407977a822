/*
 * Fetches the bytes synchronously, blocking on the download through Result, then decodes them into
 * a new texture for the renderer's material. A fetch or decode failure is logged and leaves the
 * material unchanged.
 */
using System.Net.Http;
using UnityEngine;

// Loads a panorama picture (an http URL or a local file) onto a mesh's material.
public static class PanoLoader
{
    private static readonly HttpClient client = new HttpClient();

    public static void RequestImage(string path, MeshRenderer target)
    {
        byte[] data;
        try
        {
            data = path.StartsWith("http") ? client.GetByteArrayAsync(path).Result : System.IO.File.ReadAllBytes(path);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Can't fetch " + path + ": " + e.Message);
            return;
        }
        Texture2D texture = new Texture2D(2, 2);
        if (!texture.LoadImage(data))
        {
            Debug.LogError("Can't decode " + path);
            return;
        }
        target.material.mainTexture = texture;
    }
}
