// Stand-in for the game's Utils, StringExtensionMethods and Vector2i (Valheim): small helpers.
using UnityEngine;

public static partial class Utils
{
    private static string s_saveDataPath = "";

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;

    // The prefab an object was made from: its name up to "(Clone)" or " (".
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return cut > 0 ? name.Substring(0, cut).TrimEnd() : name;
    }

    // Where the game keeps worlds and characters.
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;
    public static string GetSaveDataPath() => s_saveDataPath;
}

public static partial class StringExtensionMethods
{
    // A hash of the characters alone (FNV-1a): the same on every run and every peer.
    public static int GetStableHashCode(this string str)
    {
        uint h = 2166136261;
        foreach (char c in str) h = unchecked((h ^ c) * 16777619);
        return unchecked((int)h);
    }
}

[System.Serializable]
public partial struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
