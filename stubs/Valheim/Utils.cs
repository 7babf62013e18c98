// Stand-in for the game's Utils, StringExtensionMethods and Vector2i (Valheim): small helpers.
using System;
using UnityEngine;

public static partial class Utils
{
    private static string s_saveDataPath = "";

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;

    /// <summary>The name of the prefab an object was made from: its own name without "(Clone)" or a " (n)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        cut = name.IndexOf(" (", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        return name;
    }

    /// <summary>Where the game keeps worlds and characters.</summary>
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;

    public static string GetSaveDataPath() => s_saveDataPath;
}

public static partial class StringExtensionMethods
{
    /// <summary>A hash of the characters alone (FNV-1a), the same on every run and every peer.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h = (h ^ c) * 16777619;
            }
            return (int)h;
        }
    }
}

[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}
