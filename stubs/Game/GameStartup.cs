// Stand-in for the game Valheim's start-up: it makes the vanilla prefabs the plug-in builds on,
// holds them under an inactive object, and wakes the scene, the item database, the day clock
// and a camera.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static class GameStartup
{
    // The shaders the game's items and particles draw with, as far as the plug-in sees them.
    public static readonly Shader Standard = new Shader("Custom/Standard",
        ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
        ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range),
        ("_BumpMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color),
        ("_EmissionMap", ShaderPropertyType.Texture), ("_Mode", ShaderPropertyType.Float),
        ("_Cutoff", ShaderPropertyType.Range), ("_SrcBlend", ShaderPropertyType.Float),
        ("_DstBlend", ShaderPropertyType.Float), ("_ZWrite", ShaderPropertyType.Float));
    public static readonly Shader Particles = new Shader("Legacy Shaders/Particles/Alpha Blended",
        ("_TintColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
        ("_InvFade", ShaderPropertyType.Float));

    // Makes the prefabs, lets change alter them (a game version or a mod set may lack some),
    // then wakes the world. Returns the inactive holder of the prefabs.
    public static Transform Run(Action<Transform> change = null)
    {
        var holder = new GameObject("_vanilla_prefabs");
        // The game holds these prefabs as assets rather than as objects in a scene; here they are
        // scene objects, and keeping their parent inactive stops Unity from waking or updating any
        // of them, so the prefabs and anything cloned from them into the inactive holder stay
        // dormant.
        holder.SetActive(false);
        Transform h = holder.transform;
        Core(h, "SurtlingCore", "$item_surtlingcore", new Color(1f, 0.45f, 0.1f));
        Core(h, "BlackCore", "$item_blackcore", new Color(0.35f, 0.15f, 0.6f));
        Core(h, "MoltenCore", "$item_moltencore", new Color(1f, 0.25f, 0.05f));
        Core(h, "FrostCore", "$item_frostcore", new Color(0.5f, 0.8f, 1f));
        Item(h, "Copper", new Color(0.72f, 0.45f, 0.2f));
        Item(h, "Guck", new Color(0.4f, 0.7f, 0.2f));
        Item(h, "Root", new Color(0.4f, 0.3f, 0.2f));
        Item(h, "FreezeGland", new Color(0.6f, 0.8f, 0.95f));
        Item(h, "Crystal", new Color(0.85f, 0.9f, 1f));
        Item(h, "Tar", new Color(0.05f, 0.04f, 0.04f));
        Item(h, "UndeadBjornRibcage", new Color(0.8f, 0.78f, 0.7f));
        GameObject eitr = Item(h, "Eitr", new Color(0.45f, 0.3f, 0.8f));
        Lamp(eitr.transform, new Color(0.6f, 0.25f, 1f), 1f);
        Item(h, "FlametalNew", new Color(0.9f, 0.5f, 0.2f));
        Item(h, "Gold", new Color(1f, 0.8f, 0.2f));
        Station(h, "piece_workbench", "$piece_workbench");
        Station(h, "forge", "$piece_forge");
        Stand(h, "itemstand_core", h.Find("SurtlingCore"));
        Stand(h, "itemstand_crystal", h.Find("Crystal"));
        change?.Invoke(h);

        var prefabs = new List<GameObject>();
        var items = new List<GameObject>();
        foreach (Transform t in holder.GetComponentsInChildren<Transform>(true))
        {
            if (t.parent != h) continue;
            prefabs.Add(t.gameObject);
            if (t.GetComponent<ItemDrop>() != null) items.Add(t.gameObject);
        }
        new GameObject("_EnvMan", typeof(EnvMan));
        var eye = new GameObject("Main Camera") { tag = "MainCamera" };
        eye.AddComponent<Camera>();
        eye.transform.position = new Vector3(0f, 1.5f, -2f);
        Wake<ZNetScene>("_NetScene", s => s.m_prefabs = prefabs);
        Wake<ObjectDB>("_ObjectDB", db => db.m_items = items);
        return h;
    }

    // A component filled in before its object wakes, as the scene file does it.
    private static void Wake<T>(string name, Action<T> fill) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        fill(go.AddComponent<T>());
        go.SetActive(true);
    }

    private static GameObject Item(Transform holder, string name, Color colour)
    {
        var go = new GameObject(name, typeof(ItemDrop));
        go.transform.SetParent(holder, false);
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = "$item_" + name.ToLowerInvariant() + "_description";
        shared.m_icons = new[] { Icon(name, colour) };
        var model = new GameObject("model", typeof(MeshFilter), typeof(MeshRenderer));
        model.transform.SetParent(go.transform, false);
        model.GetComponent<MeshFilter>().sharedMesh = Gem(name, 0.15f);
        var look = new Material(Standard) { name = name + "_mat" };
        look.SetColor("_Color", colour);
        look.SetTexture("_MainTex", Picture(name + "_d", colour));
        model.GetComponent<MeshRenderer>().sharedMaterial = look;
        return go;
    }

    // A core: a glowing model, a light and sparks, its emission map in its own colour.
    private static void Core(Transform holder, string name, string token, Color glow)
    {
        GameObject go = Item(holder, name, glow);
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = token;
        Material look = go.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        look.SetColor("_EmissionColor", glow * 1.5f);
        look.SetTexture("_EmissionMap", Picture(name + "_e", glow));
        look.EnableKeyword("_EMISSION");
        Lamp(go.transform, glow, 1.5f);
        var sparks = new GameObject("sparks", typeof(ParticleSystem));
        sparks.transform.SetParent(go.transform, false);
        ParticleSystem.MainModule main = sparks.GetComponent<ParticleSystem>().main;
        main.startColor = glow;
        var fx = new Material(Particles) { name = "sparks_mat" };
        fx.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = fx;
    }

    private static void Lamp(Transform parent, Color colour, float intensity)
    {
        var go = new GameObject("light", typeof(Light));
        go.transform.SetParent(parent, false);
        Light light = go.GetComponent<Light>();
        light.color = colour;
        light.intensity = intensity;
        light.range = 2f;
    }

    private static void Station(Transform holder, string name, string token)
    {
        var go = new GameObject(name, typeof(CraftingStation));
        go.transform.SetParent(holder, false);
        go.GetComponent<CraftingStation>().m_name = token;
    }

    private static void Stand(Transform holder, string name, Transform takes)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder, false);
        var place = new GameObject("place", typeof(ItemStand));
        place.transform.SetParent(go.transform, false);
        place.GetComponent<ItemStand>().m_supportedItems.Add(takes.GetComponent<ItemDrop>());
    }

    // An octahedron of the given radius, each face with its own normal.
    private static Mesh Gem(string name, float r)
    {
        Vector3[] tips = { new Vector3(r, 0f, 0f), new Vector3(0f, 0f, r), new Vector3(-r, 0f, 0f), new Vector3(0f, 0f, -r) };
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var tris = new List<int>();
        for (int i = 0; i < 4; i++)
            foreach (float y in new[] { r * 1.4f, -r * 1.4f })
            {
                Vector3 a = tips[i], b = tips[(i + 1) % 4], c = new Vector3(0f, y, 0f);
                Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                if (Vector3.Dot(n, a + b + c) < 0f) { n = -n; Vector3 s = a; a = b; b = s; }
                tris.Add(verts.Count); tris.Add(verts.Count + 1); tris.Add(verts.Count + 2);
                verts.Add(a); verts.Add(b); verts.Add(c);
                normals.Add(n); normals.Add(n); normals.Add(n);
            }
        var mesh = new Mesh { name = name + "_mesh" };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, new List<Vector2>(new Vector2[verts.Count]));
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    // A 16 by 16 texture in the colour, lighter toward its middle.
    private static Texture2D Picture(string name, Color colour)
    {
        var pixels = new Color[16 * 16];
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                float near = 1f - Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(8f, 8f)) / 12f;
                Color c = colour * (0.6f + 0.4f * near);
                c.a = 1f;
                pixels[y * 16 + x] = c;
            }
        var tex = new Texture2D(16, 16) { name = name };
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    // A 64 by 64 icon: a disc in the colour on a clear ground.
    private static Sprite Icon(string name, Color colour)
    {
        var pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                bool inside = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32f, 32f)) < 26f;
                pixels[y * 64 + x] = inside ? colour : Color.clear;
            }
        var tex = new Texture2D(64, 64) { name = name + "_icon" };
        tex.SetPixels(pixels);
        tex.Apply();
        Sprite icon = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        icon.name = name;
        return icon;
    }
}
