using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HarmonyLib;
using PigRiding.Core;
using PigRiding.Gameplay;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace PigRiding.Dev
{
  /// <summary>
  /// The self-test, run inside the game. Turned on with environment variables, it
  /// moves the game's save data to a scratch folder given with -savedir, builds and
  /// opens a test world, plays the chosen scenes, leaves its readings and
  /// screenshots in the folder the variable names, and quits the game when done.
  /// </summary>
  public partial class SelfTest : MonoBehaviour
  {
    string _out;
    int _pass, _fail;
    /// <summary>The grass spot the scenarios stand on, flat all round.</summary>
    Vector3 _spot;

    const string ServerSaddleRecipe = "Wood:3";
    static bool _holdOwners;
    static Harmony _testHarmony;

    /// <summary>
    /// The meadow or black forest ground within 400 m whose slope over 16 m comes
    /// closest to the target, with the ground even along the way.
    /// </summary>
    static Vector3 SlopeNear(Vector3 c, float target, out Vector3 dir, out float slopeDeg)
    {
      WorldGenerator gen = WorldGenerator.instance;
      Vector3 best = c;
      dir = Vector3.forward;
      slopeDeg = 0f;
      // If no spot qualifies, the centre comes back with forward and a slope of 0.
      float bestDiff = float.MaxValue;
      for (float r = 0f; r <= 400f; r += 8f)
        for (int a = 0; a < 24; a++)
        {
          Vector3 at = c + Quaternion.Euler(0f, a * 15f, 0f) * Vector3.forward * r;
          Heightmap.Biome biome = gen.GetBiome(at);
          if (biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.BlackForest) continue;
          for (int k = 0; k < 8; k++)
          {
            Vector3 way = Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward;
            float h0 = gen.GetHeight(at.x, at.z);
            float h16 = gen.GetHeight(at.x + way.x * 16f, at.z + way.z * 16f);
            float hThird = gen.GetHeight(at.x + way.x * 5.3f, at.z + way.z * 5.3f);
            float hTwoThirds = gen.GetHeight(at.x + way.x * 10.7f, at.z + way.z * 10.7f);
            if (h0 < ZoneSystem.instance.m_waterLevel + 1f) continue;
            // The heights at a third and two thirds of the way must lie within 0.5 m of the
            // straight line from h0 to h16, so a bump or dip rejects the way. For example, h0 = 10
            // and h16 = 16 expect about 12 at 5.3 m and 14 at 10.7 m.
            if (Mathf.Abs(hThird - (h0 * 2f + h16) / 3f) > 0.5f) continue;
            if (Mathf.Abs(hTwoThirds - (h0 + h16 * 2f) / 3f) > 0.5f) continue;
            // The rise over 16 m, in degrees. For example, 4 m up gives atan(0.25), about 14
            // degrees, and a fall gives a negative slope.
            float slope = Mathf.Atan2(h16 - h0, 16f) * Mathf.Rad2Deg;
            // Strictly less, so on a tie the first found, nearer ring wins.
            if (Mathf.Abs(slope - target) < bestDiff)
            {
              bestDiff = Mathf.Abs(slope - target);
              slopeDeg = slope;
              best = at;
              dir = way;
            }
          }
        }
      return best;
    }

    /// <summary>Put a boar down on the ground, facing the given way, and let it settle.</summary>
    private IEnumerator Place(BoarGear g, Vector3 at, Vector3 dir)
    {
      at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
      g.transform.position = at;
      // The rigidbody is moved too, or physics would keep the old position. The 0.3 m drop and the
      // wait let it settle onto the ground.
      g.Character.m_body.position = at;
      g.Character.m_body.linearVelocity = Vector3.zero;
      g.transform.rotation = Quaternion.LookRotation(dir);
      yield return new WaitForSecondsRealtime(0.8f);
    }

    /// <summary>Three Jöfurr with different tack: photographs of each, and how high the rider's hips sit above the saddle.</summary>
    private IEnumerator SeatScene()
    {
      Player p = Player.m_localPlayer;
      yield return Scene(p);

      float x = -8f;
      var boars = new (string what, bool jofurr, int level, int stars, TackKind kind, int quality)[]
      {
        ("Jofurr L1", true, 1, 0, TackKind.Saddle, 1),
        ("Jofurr 1* L5", true, 5, 1, TackKind.HeavyWarHarness, 7),
        ("Jofurr 2* L1", true, 1, 2, TackKind.LightWarHarness, 5),
      };
      foreach (var b in boars)
      {
        BoarGear g = TameBoar(_spot + new Vector3(x, 0, 0), 90f, b.jofurr, b.level, b.stars, Coat.Gold);
        x += 8f;
        yield return new WaitForSecondsRealtime(1.2f);
        g.TryEquip(p, GiveTack(p, b.kind, b.quality));
        yield return new WaitForSecondsRealtime(1f);

        LevelEffects fx = g.Character.GetComponentInChildren<LevelEffects>();
        // Size is the root scale times the level-effects child's scale. For example, 1.2 × 1.1
        // gives 1.32, and all camera distances and tolerances scale with it.
        float s = g.transform.localScale.x * (fx != null ? fx.transform.localScale.x : 1f);
        Vector3 c = Middle(g);
        g.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        yield return null;
        float yaw = 90f;
        string file = b.what.Replace("*", "s").Replace(" ", "_");
        // The AI is off so the boar keeps the set facing for all the shots.
        g.AI.enabled = false;
        yield return MainShot($"s_{file}_{b.kind}_side", Look(c, yaw - 90f, 2.2f * s, 0.6f * s));
        yield return MainShot($"s_{file}_{b.kind}_low", Look(c + Vector3.up * 0.35f * s, yaw - 60f, 1.8f * s, -0.15f * s));
        yield return MainShot($"s_{file}_{b.kind}_top", Look(c, yaw + 180f, 1.4f * s, 1.6f * s));

        // The saddle's top under the seat point: the highest vertex of the mod's
        // parts on the spine within 5 cm (at size 1) of it.
        Transform seat = g.Saddle.m_attachPoint;
        // Stays NaN when no vertex lies under the seat point. Every comparison with NaN is false,
        // so the check below then counts as a fail.
        float surface = float.NaN;
        foreach (MeshFilter m in g.GetComponentsInChildren<MeshFilter>())
        {
          if (!m.name.StartsWith("PigRiding_Part") || m.sharedMesh == null) continue;
          Transform parent = m.transform.parent;
          if (parent == null || !parent.name.Contains("Spine1")) continue;
          foreach (Vector3 v in m.sharedMesh.vertices)
          {
            Vector3 w = m.transform.TransformPoint(v);
            if (Utils.DistanceXZ(w, seat.position) > 0.05f * s) continue;
            surface = float.IsNaN(surface) ? w.y : Mathf.Max(surface, w.y);
          }
        }

        yield return Mount(p, g);
        yield return new WaitForSecondsRealtime(1.5f);
        Animator anim = p.GetComponentInChildren<Animator>();
        Transform hips = anim != null ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;
        float hipsY = hips != null ? hips.position.y : float.NaN;
        float baseY = g.transform.position.y;
        // Heights are given relative to the boar's root. The last figure divides by size, so 0.13
        // m at size 1.3 reads 0.100.
        _report.Add($"SEAT {b.what} {b.kind} q{b.quality} (size {s:0.00}): seat point {seat.position.y - baseY:0.000}, saddle surface {surface - baseY:0.000}, rider hips {hipsY - baseY:0.000} (above the surface {hipsY - surface:0.000}, scaled to size 1 {(hipsY - surface) / s:0.000})");

        // Faces the boar along +X again, since mounting may have turned it.
        g.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Vector3 rc = g.transform.position + Vector3.up * (1f * s + 0.4f);
        yield return MainShot($"s_{file}_{b.kind}_rider_side", Look(rc, yaw - 90f, 0.9f * s + 1.6f, 0.2f));
        yield return MainShot($"s_{file}_{b.kind}_rider_front", Look(rc, yaw + 35f, 0.9f * s + 1.6f, 0.3f));
        yield return MainShot($"s_{file}_{b.kind}_rider_back", Look(rc, yaw + 200f, 0.9f * s + 1.6f, 0.6f));
        // The hips must be between 6 and 16 cm above the saddle surface, both ends excluded.
        Check(hipsY - surface > 0.06f && hipsY - surface < 0.16f,
          $"{b.what}: the rider sits on the saddle, not in it (hips {hipsY - surface:0.000} m above the seat)");

        g.AI.enabled = true;
        p.StopDoodadControl();
        yield return new WaitForSecondsRealtime(0.5f);
        // Dismount and the short wait come first, so the boar is destroyed with no rider on it.
        g.NView.Destroy();
      }
      // Written after the scene so its lines survive if a later scene fails.
      Flush();
    }

    // --- entry ---

    /// <summary>
    /// Starts the self-test when its environment variable is set and a scratch
    /// save folder is given on the command line with -savedir.
    /// </summary>
    public static void TryStart(GameObject host)
    {
      string outDir = System.Environment.GetEnvironmentVariable("PIGRIDING_SELFTEST");
      if (string.IsNullOrEmpty(outDir)) return;
      // Keeps the test running when the game window loses focus.
      Application.runInBackground = true;
      bool saveDir = false;
      string[] args = System.Environment.GetCommandLineArgs();
      // Stops one short so args[i + 1] always exists. If -savedir is given twice, the last one
      // holds.
      for (int i = 0; i < args.Length - 1; i++)
        if (args[i] == "-savedir" && !string.IsNullOrEmpty(args[i + 1]))
        {
          // The test's world and character go to a scratch save folder,
          // never the player's own.
          System.IO.Directory.CreateDirectory(args[i + 1]);
          Utils.SetSaveDataPath(args[i + 1]);
          saveDir = true;
        }
      if (!saveDir)
      {
        PigRidingPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it.");
        return;
      }
      // Unity calls Start after this returns and before the first Update, so _out is already set
      // there.
      host.AddComponent<SelfTest>()._out = outDir;
    }

    static bool Flag(string name)
    {
      // Only the exact value "1" turns a flag on. Unset counts as off.
      return (System.Environment.GetEnvironmentVariable("PIGRIDING_SELFTEST_" + name) ?? "") == "1";
    }

    void Start()
    {
      Directory.CreateDirectory(_out);
      Application.logMessageReceived += OnLog;
      StartCoroutine(Run());
    }

    void OnLog(string condition, string stackTrace, LogType type)
    {
      if (type == LogType.Exception || type == LogType.Error)
        _report.Add($"[{type}] {condition}\n{stackTrace}");
    }

    private IEnumerator Run()
    {
      // Wait, ten minutes at most, for the start menu and the item database.
      float deadline = Time.realtimeSinceStartup + 600f;
      // After ten minutes the test carries on even if the menu never came.
      while ((FejdStartup.instance == null || ObjectDB.instance == null) &&
             Time.realtimeSinceStartup < deadline) yield return null;
      yield return new WaitForSecondsRealtime(4f);

      string join = System.Environment.GetEnvironmentVariable("PIGRIDING_SELFTEST_JOIN");
      bool world = Flag("WORLD");
      // A server to join takes precedence over WORLD. With neither, the report holds only pass 0
      // fail 0.
      if (!string.IsNullOrEmpty(join))
      {
        // Join a dedicated server somewhere else and walk it through the test.
        yield return Safe(EnterServer(join));
        if (Player.m_localPlayer != null) yield return Safe(Multiplayer());
      }
      else if (world)
      {
        yield return Safe(EnterWorld());
        if (Player.m_localPlayer != null) yield return Safe(WorldTest());
      }

      // Always written, even when entering the world failed, so the run always leaves a result.
      _report.Add($"RESULT pass {_pass} fail {_fail}");
      Flush();
      // Unhooked before quitting so no handler outlives the component.
      Application.logMessageReceived -= OnLog;

      // Give the log and the disk a moment, then quit.
      yield return new WaitForSecondsRealtime(0.5f);
      Application.Quit();
    }

    // --- plumbing ---

    void Flush()
    {
      // Rewrites the whole file each time, so it always holds the full report so far.
      File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
    }

    void Check(bool ok, string what)
    {
      if (ok) _pass++; else _fail++;
      _report.Add((ok ? "PASS " : "FAIL ") + what);
    }

    // --- world mode: the real game, in a scratch world ---

    /// <summary>Makes a test character and world in the scratch folder and loads into it.</summary>
    private IEnumerator EnterWorld()
    {
      FejdStartup fejd = FejdStartup.instance;
      if (fejd == null) { _report.Add("world: no FejdStartup"); yield break; }

      // A profile of our own, with the first-spawn intro skipped.
      PlayerProfile profile = new PlayerProfile("pigridingtester", FileHelpers.FileSource.Local);
      profile.SetName("Rider");
      profile.m_firstSpawn = false;
      profile.Save();
      Game.SetProfile("pigridingtester", FileHelpers.FileSource.Local);

      // A fixed seed, so every run lands in the same world.
      World world = new World("PigRidingTest", "HQ7GnTiegh");
      world.m_fileSource = FileHelpers.FileSource.Local;
      // The world's metadata is saved before loading, so the game finds the world in the scratch
      // folder.
      world.SaveWorldFWLData(System.DateTime.Now);
      fejd.m_world = world;
      fejd.m_startingWorld = true;
      ZNet.SetServer(true, false, false, world.m_name, "", world);
      ZNet.ResetServerHost();
      fejd.TransitionToMainScene();
      _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);

      float deadline = Time.realtimeSinceStartup + 300f;
      // Waits up to five minutes for the spawn and any teleport to finish.
      while ((Player.m_localPlayer == null || ZNetScene.instance == null ||
              Player.m_localPlayer.IsTeleporting())
             && Time.realtimeSinceStartup < deadline) yield return null;
      if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); yield break; }
      yield return new WaitForSecondsRealtime(6f);
      _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
    }

    /// <summary>The scenes chosen by their flags, played out in the world the player entered.</summary>
    private IEnumerator WorldTest()
    {
      if (Flag("RESEARCH")) yield return Safe(Research());
      if (Flag("BODY")) yield return Safe(BodyResearch());
      if (Flag("LOOK")) yield return Safe(LookScene());
      if (Flag("RIDE")) yield return Safe(RideScene());
      if (Flag("BAGS")) yield return Safe(BagsScene());
      if (Flag("STATS")) yield return Safe(StatsScene());
      if (Flag("CRAFT")) yield return Safe(CraftScene());
      if (Flag("GROW")) yield return Safe(GrowScene());
      // FEED also runs under GROW. The scenes always run in this order, whatever order the flags
      // are set in.
      if (Flag("GROW") || Flag("FEED")) yield return Safe(FeedScene());
      if (Flag("LOX")) yield return Safe(LoxScene());
      if (Flag("SEAT")) yield return Safe(SeatScene());
      if (Flag("CLIMB")) yield return Safe(ClimbScene());
      if (Flag("SIZES")) yield return Safe(SizesScene());
      if (Flag("SHOTS")) yield return Safe(ShotsScene());
    }

    // --- helpers ---

    static void Stand(Player p, Vector3 at)
    {
      at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
      p.transform.position = at;
      p.m_body.position = at;
      p.m_body.linearVelocity = Vector3.zero;
    }

    void ClearArea(Vector3 c, float r)
    {
      int removed = 0;
      foreach (var t in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
      {
        // Skips views already destroyed. Players are kept, and distance is measured flat, so
        // height does not matter.
        if (t == null || !t.IsValid()) continue;
        if (t.GetComponent<Player>() != null) continue;
        if (Utils.DistanceXZ(t.transform.position, c) > r) continue;
        bool thing = t.GetComponent<TreeBase>() != null || t.GetComponent<TreeLog>() != null ||
                     t.GetComponent<Destructible>() != null || t.GetComponent<MineRock>() != null ||
                     t.GetComponent<MineRock5>() != null || t.GetComponent<Pickable>() != null ||
                     t.GetComponent<Character>() != null || t.GetComponent<ItemDrop>() != null;
        if (!thing) continue;
        t.Destroy();
        removed++;
      }
      _report.Add($"scene: cleared {removed} objects");
    }

    /// <summary>The flattest meadow spot on rings 40 to 300 m out from the given point, at least 40 m from the arena's centre, well above the water: 24 spots a ring, each judged by the spread of the heights around it out to 16 m.</summary>
    Vector3 FlatSpot(Vector3 from)
    {
      float water = ZoneSystem.instance.m_waterLevel;
      WorldGenerator gen = WorldGenerator.instance;
      Vector3 best = from;
      float bestSpread = float.MaxValue;
      // Rings every 8 m, 24 bearings 15 degrees apart.
      for (float r = 40f; r < 300f; r += 8f)
        for (int a = 0; a < 24; a++)
        {
          float angle = a * Mathf.PI * 2f / 24f;
          Vector3 at = new Vector3(from.x + Mathf.Cos(angle) * r, 0f, from.z + Mathf.Sin(angle) * r);
          if (gen.GetBiome(at) != Heightmap.Biome.Meadows) continue;
          if (Utils.DistanceXZ(at, new Vector3(-130f, 0f, 2f)) < 40f) continue;
          float h = gen.GetHeight(at.x, at.z);
          // The centre must be 2 m above water and every sample 1.5 m above it. All samples must
          // also be meadow.
          if (h < water + 2f) continue;
          float lo = h, hi = h;
          bool ok = true;
          // Twelve bearings at 5, 10 and 16 m give 36 samples. The spread includes the centre
          // height.
          for (int k = 0; k < 12 && ok; k++)
          {
            float turn = k * Mathf.PI / 6f;
            foreach (float d in new[] { 5f, 10f, 16f })
            {
              Vector3 q = at + new Vector3(Mathf.Cos(turn), 0f, Mathf.Sin(turn)) * d;
              float qh = gen.GetHeight(q.x, q.z);
              ok &= qh > water + 1.5f && gen.GetBiome(q) == Heightmap.Biome.Meadows;
              lo = Mathf.Min(lo, qh);
              hi = Mathf.Max(hi, qh);
            }
          }
          if (ok && hi - lo < bestSpread)
          {
            bestSpread = hi - lo;
            best = new Vector3(at.x, h, at.z);
          }
        }
      // With no spot found, this reports the start point and a spread of float.MaxValue.
      _report.Add($"scene: flattest meadow at {best} (height spread {bestSpread:0.00} m over 16 m)");
      return best;
    }

    /// <summary>Go to a point on the ground, and wait until the zone around it has loaded.</summary>
    private IEnumerator GoTo(Player p, Vector3 at)
    {
      // Arrives 2 m up so the player is not put into the ground. The zone wait gives up after 60
      // s.
      p.TeleportTo(at + Vector3.up * 2f, p.transform.rotation, true);
      float until = Time.realtimeSinceStartup + 60f;
      while ((p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(at)) &&
             Time.realtimeSinceStartup < until) yield return null;
      yield return new WaitForSecondsRealtime(3f);
    }

    /// <summary>A camera pose looking at the target from the given bearing, distance and height.</summary>
    static Pose Look(Vector3 target, float bearing, float dist, float height)
    {
      // For example, bearing 0, distance 2 and height 0.6 put the camera at target + (0, 0.6, 2).
      Vector3 from = target + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * dist + Vector3.up * height;
      return new Pose(from, Quaternion.LookRotation(target - from));
    }

    /// <summary>Photograph what the main camera sees from the given pose: the game's own camera script and the HUD are switched off for the shot, the field of view is set to 50 degrees, and the script, the HUD and the field of view are put back afterwards.</summary>
    private IEnumerator MainShot(string name, Pose pose)
    {
      Camera cam = Utils.GetMainCamera();
      GameCamera gc = GameCamera.instance;
      if (cam == null) { _report.Add("mainshot: no camera"); yield break; }
      if (gc != null) gc.enabled = false;
      if (Hud.instance != null) Hud.instance.m_userHidden = true;
      cam.transform.SetPositionAndRotation(pose.position, pose.rotation);
      float fov = cam.fieldOfView;
      cam.fieldOfView = 50f;
      // Two frames let the camera move and the HUD hide before the frame is captured.
      yield return null;
      yield return null;
      yield return new WaitForEndOfFrame();
      ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
      // The pose is held for two more frames while the capture is written.
      yield return null;
      yield return null;
      cam.fieldOfView = fov;
      if (gc != null) gc.enabled = true;
      if (Hud.instance != null) Hud.instance.m_userHidden = false;
    }

    private IEnumerator Shot(string name)
    {
      yield return new WaitForEndOfFrame();
      ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
      yield return null;
      yield return null;
    }

    // Reads a texture back through a render target and writes it out as a PNG.
    static void SavePng(Texture tex, string path)
    {
      RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
        RenderTextureFormat.ARGB32);
      Graphics.Blit(tex, rt);
      // The previous render target is put back so other rendering is undisturbed.
      RenderTexture old = RenderTexture.active;
      RenderTexture.active = rt;
      Texture2D readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
      readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
      readable.Apply();
      RenderTexture.active = old;
      RenderTexture.ReleaseTemporary(rt);
      File.WriteAllBytes(path, EncodePng(readable));
      Object.Destroy(readable);
    }

    // The image encoder lives in a module the mod does not reference, so it is found at run time.
    static byte[] EncodePng(Texture2D tex)
    {
      var m = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
        ?.GetMethod("EncodeToPNG", new System.Type[] { typeof(Texture2D) });
      // Without the encoder the file is written empty.
      return m != null ? (byte[])m.Invoke(null, new object[] { tex }) : new byte[0];
    }

    /// <summary>
    /// A null becomes "null" and newlines become bars, so the text stays on one report line.
    /// </summary>
    static string Flat(string s) { return s == null ? "null" : s.Replace('\n', '|'); }

    /// <summary>The bounds of all enabled renderers under the object, particles left out.</summary>
    static Bounds RendererBounds(GameObject go)
    {
      Bounds bounds = default(Bounds);
      bool any = false;
      foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
      {
        if (r is ParticleSystemRenderer || !r.enabled) continue;
        if (!any)
        {
          bounds = r.bounds;
          any = true;
        }
        else bounds.Encapsulate(r.bounds);
      }
      // With no visible renderer, this is zero-size bounds at the origin.
      return bounds;
    }

    private IEnumerator FeedScene()
    {
      Player p = Player.m_localPlayer;
      yield return Scene(p);

      GrowTuning tuning = Cfg.Grow;
      BoarGear small = TameBoar(_spot + new Vector3(-6, 0, 0), 90f, false, 1, 0, Coat.Gold);
      BoarGear big = TameBoar(_spot + new Vector3(6, 0, 0), 90f, true, 1, 2, Coat.Gold);
      yield return new WaitForSecondsRealtime(1.5f);

      _report.Add($"FEED fedDuration {small.Tameable.m_fedDuration} s, consume search {small.AI.m_consumeSearchInterval} s / {small.AI.m_consumeSearchRange} m, food {string.Join(",", System.Linq.Enumerable.Select(small.AI.m_consumeItems, i => i.name))}");
      Check(Mathf.Abs(small.Growth.Appetite - 1f) < 0.001f,
        $"a young plain boar needs one portion, as in the game ({small.Growth.Appetite:0.00})");
      float want = GrowRules.Appetite(big.Growth.TotalSize, 1, tuning);
      // The two-star Jöfurr must match the rule and fall between 3.7 and 4.1 portions.
      Check(Mathf.Abs(big.Growth.Appetite - want) < 0.01f && want > 3.7f && want < 4.1f,
        $"a two-star Jöfurr (size {big.Growth.TotalSize:0.00}) needs about four portions ({big.Growth.Appetite:0.00})");
      Check(GrowRules.Appetite(1.3f, 10, tuning) > 1.6f,
        $"a plain boar at level 10 eats more than at level 1 ({GrowRules.Appetite(1.3f, 10, tuning):0.00})");

      // Each boar starts hungry and eats the game's own berries.
      yield return EatBerries(small, 3, 1);
      // Rounds the appetite up to whole berries. 3.8 gives 4, and the 0.001 keeps a float a hair
      // above 4, such as 4.0000005, from becoming 5.
      yield return EatBerries(big, 6, Mathf.CeilToInt(want - 0.001f));
      Flush();
    }

    private IEnumerator EatBerries(BoarGear g, int berries, int fedAfter)
    {
      string who = g.Growth.IsBorn ? "Jöfurr" : "boar";
      var zdo = g.GetComponent<ZNetView>().GetZDO();
      // Clearing the last feeding time and the partial meal makes the boar hungry, whatever it ate
      // before.
      zdo.Set(ZDOVars.s_tameLastFeeding, 0L);
      zdo.Set(Keys.Meal, 0f);
      Check(g.Tameable.IsHungry(), $"{who}: hungry at the start");

      // The game's own berry lies down in front of the boar.
      var prefab = ObjectDB.instance.GetItemPrefab("Raspberry");
      // The berry goes further out for bigger boars: 1.4 m at size 1, 2.0 m at size 2.
      Vector3 at = g.transform.position + g.transform.forward * (0.8f + 0.6f * g.Growth.TotalSize);
      at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
      ItemDrop drop =
        Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<ItemDrop>();
      drop.SetStack(berries);

      int eaten = 0, fedAt = -1;
      var hungry = new System.Collections.Generic.List<string>();
      // The wait grows with the stack: 3 berries get 82 s and 6 get 124 s.
      float until = Time.realtimeSinceStartup + 40f + 14f * berries;
      while (Time.realtimeSinceStartup < until && eaten < berries)
      {
        // A drop that has gone counts as a stack of 0, all berries eaten.
        int now = drop != null ? drop.m_itemData.m_stack : 0;
        // Several berries can go between two polls, so eaten can jump by more than one and fedAt
        // is the first count seen while fed.
        if (berries - now > eaten)
        {
          eaten = berries - now;
          bool stillHungry = g.Tameable.IsHungry();
          hungry.Add($"{eaten}:{(stillHungry ? "hungry" : "fed")}");
          if (!stillHungry && fedAt < 0) fedAt = eaten;
          // With one berry still missing, the hover says so.
          if (stillHungry && eaten == fedAfter - 1)
          {
            string hover = g.Tameable.GetHoverText();
            Check(hover.Contains(Lang.T("pr_meal_line", 1)),
              $"{who}: the hover says one more to eat");
          }
          if (fedAt > 0) break;
        }
        yield return new WaitForSecondsRealtime(0.25f);
      }
      _report.Add($"FEED {who} appetite {g.Growth.Appetite:0.00}: {string.Join(" ", hungry)}, left over {zdo.GetFloat(Keys.Meal, 0f):0.00}");
      Check(fedAt == fedAfter, $"{who}: fed after {fedAfter} berries (fed after {fedAt})");

      // A fed boar leaves the rest lying there.
      yield return new WaitForSecondsRealtime(12f);
      int remaining = drop != null ? drop.m_itemData.m_stack : 0;
      // The rest is expected to stay untouched. For example, the small boar leaves 3 - 1 = 2.
      Check(remaining == berries - fedAfter,
        $"{who}: a fed boar leaves the rest ({remaining} of {berries} left)");

      if (drop != null) ZNetScene.instance.Destroy(drop.gameObject);
    }

    // --- shared setup ---

    /// <summary>A clear day on the flattest meadow nearby: god mode, the area
    /// cleared of things and ravens, thin grass, the player 6 m south of the spot.</summary>
    private IEnumerator Scene(Player p)
    {
      p.SetGodMode(true);
      EnvMan.instance.m_debugTimeOfDay = true;
      // The debug clock and sky fix the light, so screenshots from different runs compare.
      EnvMan.instance.m_debugTime = 0.38f;
      EnvMan.instance.m_debugEnv = "Clear";
      _spot = FlatSpot(new Vector3(-130f, 0f, 2f));
      yield return GoTo(p, _spot);
      // The spot is flat on the small grid; read the ground exactly, for props.
      _spot.y = ZoneSystem.instance.GetGroundHeight(_spot);
      ClearArea(_spot, 45f);
      // Birds close by would get into the screenshots.
      foreach (var raven in Object.FindObjectsByType<Raven>(FindObjectsSortMode.None))
        Object.Destroy(raven.gameObject);
      if (ClutterSystem.instance != null)
      {
        // Thinner grass, rebuilt at once at the new amount.
        ClutterSystem.instance.m_amountScale = 0.15f;
        ClutterSystem.instance.ClearAll();
      }
      // Six metres south is -Z, out of the boars' line along X.
      Stand(p, _spot + new Vector3(0, 0, -6));
      yield return new WaitForSecondsRealtime(1.5f);
    }
  }
}
