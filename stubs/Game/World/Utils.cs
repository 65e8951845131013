// Stand-in for the game's small helpers (not the real game): Utils (prefab names, gzip), the stable
// string hash, EffectList and the Hoverable / Interactable contracts.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static partial class Utils
{
    /// <summary>The object's name without Unity's "(Clone)" suffix, as ZNetScene knows it.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf('(');
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    public static byte[] Compress(byte[] data)
    {
        using (MemoryStream output = new MemoryStream())
        {
            using (GZipStream zip = new GZipStream(output, CompressionLevel.Fastest)) zip.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] data)
    {
        using (MemoryStream output = new MemoryStream())
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) zip.CopyTo(output);
            return output.ToArray();
        }
    }
}

public static partial class StringExtensionMethods
{
    /// <summary>The game's process-independent string hash (djb2-style, two interleaved lanes).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

/// <summary>Effects played on open/close etc.; the stand-in only counts how often it was created.</summary>
[Serializable]
public partial class EffectList
{
    public int Played { get; private set; }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        Played++;
        return new GameObject[0];
    }
}

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
