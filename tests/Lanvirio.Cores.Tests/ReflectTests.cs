/*
 * Checks Reflect's look-ups of types, methods, fields, bound delegates and hooks. Each returns the
 * member when it exists; otherwise it throws InvalidOperationException with a message naming what
 * was missing. This test calls neither World.Run nor World.Start, so it runs in the ordinary test
 * load with no game started.
 */
using Lanvirio.Cores;
using UnityEngine;
using WelmemexCore;
using Xunit;

namespace Lanvirio.Cores.Tests;

public class ReflectTests
{
  // Job 15: look-ups that find what is there and throw naming what is not.
  [Fact]
  public void LookUpsFindOrThrowNamingWhatIsMissing()
  {
    Assert.Equal("ObjectDB", Reflect.RequireType("ObjectDB").FullName);
    Assert.Equal("Type not found: NoSuchType", Assert.Throws<InvalidOperationException>(() => Reflect.RequireType("NoSuchType")).Message);
    Assert.Equal("GetItemPrefab", Reflect.RequireMethod(typeof(ObjectDB), "GetItemPrefab", new[] { typeof(string) }).Name);
    Assert.Equal("Method not found: ObjectDB.GetItemPrefab", Assert.Throws<InvalidOperationException>(() => Reflect.RequireMethod(typeof(ObjectDB), "GetItemPrefab", new[] { typeof(int) })).Message);
    // A null type gets its own message instead of a type name.
    Assert.Equal("Method GetItemPrefab asked for on a type that is not there", Assert.Throws<InvalidOperationException>(() => Reflect.RequireMethod(null, "GetItemPrefab", new[] { typeof(string) })).Message);
    Assert.Equal("m_items", Reflect.RequireField(typeof(ObjectDB), "m_items").Name);
    Assert.Equal("Field not found: ObjectDB.m_nothing", Assert.Throws<InvalidOperationException>(() => Reflect.RequireField(typeof(ObjectDB), "m_nothing")).Message);
    Assert.Equal("Field m_items asked for on a type that is not there", Assert.Throws<InvalidOperationException>(() => Reflect.RequireField(null, "m_items")).Message);
    // Bind returns a delegate to Mathf.Abs(float), so calling it with -2 gives 2.
    Func<float, float> abs = Reflect.Bind<Func<float, float>>(typeof(Mathf), "Abs", new[] { typeof(float) });
    Assert.Equal(2f, abs(-2f));
    Assert.Equal("Resolve", Reflect.Hook(typeof(CoreItems), "Resolve").method.Name);
    // The hook message gives the type's full name, namespace included.
    Assert.Equal("Hook not found: Lanvirio.Cores.CoreItems.Register", Assert.Throws<InvalidOperationException>(() => Reflect.Hook(typeof(CoreItems), "Register")).Message);
  }
}
