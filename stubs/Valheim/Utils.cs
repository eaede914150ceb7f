// Stand-in for the game's Utils: static helpers for prefab names, flat distances and compression.
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class Utils
{
    // The name without the "(Clone)" suffix and anything after it.
    public static string GetPrefabName(string name)
    {
        // Only the "(Clone)" suffix ends the name here, so "Stone pile" stays whole; the game cuts
        // at the first space or parenthesis.
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return System.MathF.Sqrt(x * x + z * z);
    }

    public static byte[] Compress(byte[] inputArray)
    {
        using MemoryStream output = new MemoryStream();
        using (GZipStream gzip = new GZipStream(output, CompressionLevel.Fastest))
            gzip.Write(inputArray, 0, inputArray.Length);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using GZipStream gzip = new GZipStream(new MemoryStream(inputArray), CompressionMode.Decompress);
        using MemoryStream output = new MemoryStream();
        gzip.CopyTo(output);
        return output.ToArray();
    }
}
