using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Logging;
using Lanvirio.Cores;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lanvirio.Cores.Tests;

// Each test body runs in its own load of the plug-in, the stand-ins and these tests, so every
// test starts a new game with fresh static state.
public static class World
{
  private static readonly string[] Own = { "Lanvirio.Cores", "Stubs", "Lanvirio.Cores.Tests" };

  private sealed class Fresh : AssemblyLoadContext
  {
    protected override Assembly Load(AssemblyName name)
    {
      return Array.IndexOf(Own, name.Name) >= 0 ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }
  }

  public static void Run(Action body)
  {
    MethodInfo m = body.Method;
    Assembly tests = new Fresh().LoadFromAssemblyPath(typeof(World).Assembly.Location);
    MethodInfo there = tests.GetType(m.DeclaringType.FullName).GetMethod(m.Name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
    try { there.Invoke(null, null); }
    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
  }

  // What the plug-in logged, level and text.
  public static readonly List<(LogLevel Level, string Text)> Logged = new();

  // Loads the plug-in as BepInEx does, with a config folder of its own, then starts the game.
  public static void Start(Action<Transform> change = null, string config = null)
  {
    Paths.ConfigPath = Directory.CreateTempSubdirectory("cores").FullName;
    if (config != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, CoresPlugin.Guid + ".cfg"), config);
    Plugin = new GameObject("BepInEx_Manager").AddComponent<CoresPlugin>();
    CoresPlugin.Log.LogEvent += (sender, e) => Logged.Add((e.Level, e.Data.ToString()));
    GameStartup.Run(change);
  }

  public static CoresPlugin Plugin;

  // A setting changed as the in-game settings window changes it.
  public static void Set<T>(string section, string key, T value) => Plugin.Config.Bind(section, key, value).Value = value;

  // A core lying on the ground at the origin, near the camera, as the game drops one.
  public static GameObject Lay(string name) => Object.Instantiate(Prefab(name), Vector3.zero, Quaternion.identity);

  // Runs frames of a tenth of a second for the given time, calling each after every frame.
  public static void Frames(float seconds, Action each = null)
  {
    for (int i = 0; i < Mathf.RoundToInt(seconds * 10f); i++)
    {
      Engine.Frame(0.1f);
      each?.Invoke();
    }
  }

  // What the renderer's property block holds under the name.
  public static Color Block(Renderer renderer, string name)
  {
    var block = new MaterialPropertyBlock();
    renderer.GetPropertyBlock(block);
    return block.GetColor(name);
  }

  public static float Cutoff(Renderer renderer)
  {
    var block = new MaterialPropertyBlock();
    renderer.GetPropertyBlock(block);
    return block.GetFloat("_Cutoff");
  }

  public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

  public static Recipe RecipeOf(string name) => ObjectDB.instance.m_recipes.Find(r => r.m_item.name == name);
}
