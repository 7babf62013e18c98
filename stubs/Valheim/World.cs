// Stand-in for the game's world classes (Valheim): start menu, world, profile, ground, weather and the scene objects the self-test clears.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class FileHelpers
{
    public enum FileSource
    {
        Auto,
        Local,
        Cloud,
        Legacy
    }
}

public partial class World
{
    public string m_name;
    public string m_seedName;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
    }

    /// <summary>Writes the world's name and seed into the save folder, where the start menu lists worlds.</summary>
    public void SaveWorldFWLData(DateTime now)
    {
        var dir = Path.Combine(Utils.GetSaveDataPath(), "worlds_local");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, m_name + ".fwl"), m_name + "\n" + m_seedName + "\n" + now.ToString("o") + "\n");
    }
}

public partial class PlayerProfile
{
    private readonly string m_filename;
    private readonly FileHelpers.FileSource m_fileSource;
    private string m_playerName = "";
    public bool m_firstSpawn = true;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_filename = filename;
        m_fileSource = fileSource;
    }

    public void SetName(string name) => m_playerName = name;
    public string GetName() => m_playerName;

    /// <summary>Writes the character's name into the save folder.</summary>
    public void Save()
    {
        var dir = Path.Combine(Utils.GetSaveDataPath(), m_fileSource == FileHelpers.FileSource.Cloud ? "characters" : "characters_local");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, m_filename + ".fch"), m_playerName + "\n" + m_firstSpawn + "\n");
    }
}

public partial class Game : MonoBehaviour
{
    public static int m_worldLevel;
    private static string s_profileFile = "";

    /// <summary>Picks the character the next world is played with.</summary>
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => s_profileFile = filename;

    public static string GetProfileFile() => s_profileFile;
}

public partial class FejdStartup : MonoBehaviour
{
    public World m_world;
    public bool m_startingWorld;

    public static FejdStartup instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Leaves the start menu for the game world's scene, "main".</summary>
    public void TransitionToMainScene()
    {
        SceneManager.LoadScene("main");
    }

    private ServerJoinData m_joinServer;

    public void SetServerToJoin(ServerJoinData server) => m_joinServer = server;

    /// <summary>The stand-in is one peer with no network: a server elsewhere cannot be reached.</summary>
    public void JoinServer()
    {
        Debug.LogError("Cannot join " + m_joinServer?.m_dedicated?.m_address + ": the stand-in game has no network.");
    }
}

public partial class ServerJoinData
{
    public readonly ServerJoinDataDedicated m_dedicated;

    public ServerJoinData(ServerJoinDataDedicated dedicated) => m_dedicated = dedicated;
}

public partial class ServerJoinDataDedicated
{
    public readonly string m_address;

    public ServerJoinDataDedicated(string address) => m_address = address;
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

public partial class WorldGenerator
{
    private static WorldGenerator s_instance;

    public static WorldGenerator instance => s_instance ?? (s_instance = new WorldGenerator());

    /// <summary>The stand-in world is one meadow.</summary>
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;

    /// <summary>The stand-in world's ground: the engine's flat ground.</summary>
    public float GetHeight(float wx, float wy) => Physics.GroundHeight(new Vector3(wx, 0f, wy));
}

public partial class ZoneSystem : MonoBehaviour
{
    /// <summary>The sea lies below the flat ground.</summary>
    public float m_waterLevel = -30f;

    public static ZoneSystem instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    /// <summary>The whole flat world is always there.</summary>
    public bool IsZoneLoaded(Vector3 point) => true;
}

public partial class EnvMan : MonoBehaviour
{
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";

    public static EnvMan instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public partial class ClutterSystem : MonoBehaviour
{
    public float m_amountScale = 1f;

    public static ClutterSystem instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Grass is not rebuilt in the stand-in, so there is none to clear.</summary>
    public void ClearAll()
    {
    }
}

public partial class Raven : MonoBehaviour
{
}

public partial class Pickable : MonoBehaviour
{
}

public partial class Destructible : MonoBehaviour
{
}

public partial class MineRock : MonoBehaviour
{
}

public partial class MineRock5 : MonoBehaviour
{
}

public partial class TreeBase : MonoBehaviour
{
}

public partial class TreeLog : MonoBehaviour
{
}
