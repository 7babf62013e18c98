// Stand-in for the game's world classes (Valheim): start menu, world, profile, ground, weather and the scene objects the self-test clears.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud }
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

    // Puts the world's name and seed into the save folder, where the start menu finds worlds.
    public void SaveWorldFWLData(DateTime now) => Write("worlds_local", m_name + ".fwl", m_name + "\n" + m_seedName + "\n");

    internal static void Write(string folder, string file, string text)
    {
        var dir = Path.Combine(Utils.GetSaveDataPath(), folder);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, file), text);
    }
}

public partial class PlayerProfile
{
    private readonly string m_filename;
    private string m_playerName = "";
    public bool m_firstSpawn = true;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) => m_filename = filename;

    public void SetName(string name) => m_playerName = name;
    public void Save() => World.Write("characters_local", m_filename + ".fch", m_playerName + "\n");
}

public partial class Game : MonoBehaviour
{
    public static int m_worldLevel;
    private static string s_profileFile = "";

    // The character the next world is played with.
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => s_profileFile = filename;
}

public partial class FejdStartup : MonoBehaviour
{
    public World m_world;
    public bool m_startingWorld;
    private ServerJoinData m_joinServer;

    public static FejdStartup instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Leaves the start menu for the game world's scene.
    public void TransitionToMainScene() => SceneManager.LoadScene("main");

    public void SetServerToJoin(ServerJoinData server) => m_joinServer = server;

    // One peer with no network: a server elsewhere cannot be reached.
    public void JoinServer() => Debug.LogError("Cannot join " + m_joinServer?.m_address + ": the stand-in game has no network.");
}

public partial class ServerJoinData
{
    public readonly string m_address;

    public ServerJoinData(ServerJoinDataDedicated dedicated) => m_address = dedicated.m_address;
}

public partial class ServerJoinDataDedicated
{
    public readonly string m_address;

    public ServerJoinDataDedicated(string address) => m_address = address;
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public partial class WorldGenerator
{
    private static WorldGenerator s_instance;

    public static WorldGenerator instance => s_instance ?? (s_instance = new WorldGenerator());

    // The stand-in world is one meadow on the engine's flat ground.
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.Meadows;
    public float GetHeight(float wx, float wy) => Physics.GroundHeight(new Vector3(wx, 0f, wy));
}

public partial class ZoneSystem : MonoBehaviour
{
    // The sea lies below the ground.
    public float m_waterLevel = -30f;

    public static ZoneSystem instance { get; private set; }

    private void Awake() => instance = this;

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    // The whole world is always there.
    public bool IsZoneLoaded(Vector3 point) => true;
}

public partial class EnvMan : MonoBehaviour
{
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";

    public static EnvMan instance { get; private set; }

    private void Awake() => instance = this;
}

public partial class ClutterSystem : MonoBehaviour
{
    public float m_amountScale = 1f;

    public static ClutterSystem instance { get; private set; }

    private void Awake() => instance = this;

    // No grass is grown in the stand-in, so there is none to clear.
    public void ClearAll()
    {
    }
}

public partial class Raven : MonoBehaviour { }
public partial class Pickable : MonoBehaviour { }
public partial class Destructible : MonoBehaviour { }
public partial class MineRock : MonoBehaviour { }
public partial class MineRock5 : MonoBehaviour { }
public partial class TreeBase : MonoBehaviour { }
public partial class TreeLog : MonoBehaviour { }
