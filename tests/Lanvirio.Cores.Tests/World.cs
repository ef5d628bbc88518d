using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Logging;
using Lanvirio.Cores;
using UnityEngine;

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
    new GameObject("BepInEx_Manager").AddComponent<CoresPlugin>();
    CoresPlugin.Log.LogEvent += (sender, e) => Logged.Add((e.Level, e.Data.ToString()));
    GameStartup.Run(change);
  }

  public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

  public static Recipe RecipeOf(string name) => ObjectDB.instance.m_recipes.Find(r => r.m_item.name == name);
}
