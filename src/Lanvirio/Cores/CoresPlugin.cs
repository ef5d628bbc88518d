/*
 * Adds tiered core items to the game through BepInEx and Jotunn: each kind from CoreKind is cloned
 * from its vanilla base core, given recipes whose ingredients are matched to prefabs that exist,
 * recoloured, and allowed on item stands. Awake binds the settings and hooks the managers' events.
 * Items are made once, when vanilla prefabs appear. Recipes are moved to the configured station,
 * and descriptions are rewritten, whenever items are registered. Stands are extended once prefabs
 * are registered. CoreInfo keeps a shared list of powers that other code announces through AddUse;
 * each new entry raises UsesChanged, which rewrites every core's description. Recolouring copies
 * each renderer's materials (the crystal's are painted in place), hue-shifts duplicated textures
 * and rescales glow colours. The icon comes from CoreShape when the shape was patched, and
 * otherwise is recoloured from the base item's icon.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using WelmemexCore;

namespace Lanvirio.Cores
{
    /// <summary>
    /// BepInEx uses the Guid as the plugin id and as the name of the plugin's config file, so
    /// changing it makes the plugin appear to be a new one with fresh settings.
    /// </summary>
    [BepInPlugin(Guid, "Cores", "1.0.0")]
    public class CoresPlugin : BaseUnityPlugin
    {
        public const string Guid = "lanvirio.cores";

        /// <summary>
        /// Assigned first in Awake; every other method here logs through it, so nothing may run
        /// before Awake.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // Settings are bound before any handler is attached, because ApplyStation and Add read
            // CoreSettings.Station and StationLevel.
            CoreSettings.Bind(Config);
            Words.Load(Log);
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
            // ApplyStation returns without doing anything until ObjectDB exists, so hooking it to
            // item registration is what first moves the recipes.
            ItemManager.OnItemsRegistered += CoreItems.ApplyStation;
            ItemManager.OnItemsRegistered += CoreItems.ApplyDescriptions;
            PrefabManager.OnPrefabsRegistered += CoreItems.AllowOnStands;
            // Each power that is announced later rewrites the descriptions again, so it does not
            // matter whether powers arrive before or after the items.
            CoreInfo.UsesChanged += CoreItems.ApplyDescriptions;
            // SettingChanged passes sender and event arguments, which ApplyStation does not take,
            // so it is wrapped. Changing either setting in game moves the existing recipes at
            // once.
            CoreSettings.Station.SettingChanged += (sender, e) => CoreItems.ApplyStation();
            CoreSettings.StationLevel.SettingChanged += (sender, e) => CoreItems.ApplyStation();
        }

        // The items are made once, the first time the game's prefabs are there.
        private void AddItems()
        {
            // Unsubscribing first means a later raise of the event cannot clone and add the items
            // a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            CoreItems.Register();
        }
    }

    // one definition of which prefab is which tier
    public static class CoreInfo
    {
        public const string L1Prefab = "HaugrCore";
        public const string L2Prefab = "MyrrCore";
        public const string L3Prefab = "HrimCore";
        public const string L4Prefab = "VollrCore";
        public const string L5Prefab = "EitrCore";
        public const string L6Prefab = "AskaCore";
        public const string L7Prefab = "FimbulCore";
        public const string FxName = "nif_core_fx";

        // Each system that a core's tier unlocks announces itself here once;
        // the list is appended to every core's description.
        static readonly List<string> _uses = new List<string>();
        public static event Action UsesChanged;

        /// <summary>
        /// Null, empty and repeated names are ignored, so UsesChanged fires once per distinct
        /// power. The list keeps insertion order, which is the order the powers are shown in.
        /// </summary>
        public static void AddUse(string name)
        {
            if (string.IsNullOrEmpty(name) || _uses.Contains(name)) return;
            _uses.Add(name);
            if (UsesChanged != null) UsesChanged();
        }

        /// <summary>
        /// With no powers this returns "", so a description is only the tier's text. For uses
        /// ["$a", "Fire"] it gives a blank line, the heading, "\n• " plus the localized $a, then
        /// "\n• Fire". Tokens are localized when this is called, and only if Localization exists by
        /// then.
        /// </summary>
        public static string Powers()
        {
            if (_uses.Count == 0) return "";
            StringBuilder sb = new StringBuilder("\n\n" + Words.T("cores_powers"));
            foreach (string use in _uses)
                sb.Append("\n• ").Append(use.StartsWith("$") && Localization.instance != null
                                   ? Localization.instance.Localize(use) : use);
            return sb.ToString();
        }

        public static bool IsOrdinaryCore(string prefabName)
        {
            // The comparison is exact and case-sensitive, so both spellings of the frost core are
            // listed.
            return prefabName == "SurtlingCore" || prefabName == "BlackCore"
                || prefabName == "MoltenCore" || prefabName == "FrostCore" || prefabName == "Frostcore";
        }

        /// <summary>
        /// Any name CoreKind.Of does not know gives CoreTier.None. ApplyStation relies on this to
        /// pick out core recipes.
        /// </summary>
        public static CoreTier FromPrefab(string prefabName)
        {
            CoreKind k = CoreKind.Of(prefabName);
            return k == null ? CoreTier.None : k.Tier;
        }

        public static string ToPrefab(CoreTier tier)
        {
            // Returns null for a tier with no kind, so callers must check before using the name.
            CoreKind k = CoreKind.Of(tier);
            return k == null ? null : k.Prefab;
        }

        // the short key used to look up this tier's name and description
        public static string Key(CoreTier tier)
        {
            CoreKind k = CoreKind.Of(tier);
            // An unknown tier gives "", which Label turns into the key "cores_label_empty". Key
            // "x" gives "cores_label_x".
            return k == null ? "" : k.Key;
        }

        // the tier's word for itself, live, so the tooltips follow the language
        public static string Label(CoreTier tier)
        {
            string key = Key(tier);
            return Words.T(key == "" ? "cores_label_empty" : "cores_label_" + key);
        }
        public static Color Colour(CoreTier tier)
        {
            CoreKind k = CoreKind.Of(tier);
            // A tier with no kind falls back to white.
            return k == null ? Color.white : k.Colour;
        }
    }

    internal static class CoreItems
    {
        /// <summary>
        /// Static, so the full item list is logged at most once per session, however many
        /// ingredients are missing.
        /// </summary>
        static bool _dumped;

        // Picks the first name of each ingredient that exists in the game.
        static RequirementConfig[] Resolve(CoreKind spec) {
            // Requirements come out in the order of spec.Needs. Each ingredient uses the first of
            // its names that resolves to a prefab. If none resolves, the first name is still used,
            // so the recipe keeps the ingredient and its amount. Every requirement is created with
            // zero extra per level and recovery on.
            List<RequirementConfig> reqs = new List<RequirementConfig>();
            foreach (CoreNeed need in spec.Needs) {
                string found = null;
                foreach (string n in need.Names) if (PrefabManager.Instance.GetPrefab(n) != null) { found = n; break; }
                if (found != null) reqs.Add(new RequirementConfig(found, need.Amount, 0, true));
                else {
                    reqs.Add(new RequirementConfig(need.Names[0], need.Amount, 0, true));
                    List<string> likes = new List<string>();
                    if (ObjectDB.instance != null)
                        foreach (GameObject o in ObjectDB.instance.m_items)
                            if (o != null && o.name.ToLowerInvariant().Contains(need.Like)) likes.Add(o.name);
                    CoresPlugin.Log.LogWarning("cores: " + spec.Prefab
                        + " ingredient not found under " + string.Join(" / ", need.Names)
                        + " yet; asked for by the first name anyway. Items with '" + need.Like
                        + "' in the name: " + (likes.Count > 0 ? string.Join(", ", likes.ToArray()) : "none"));
                    // one complete list, for the first missing ingredient
                    if (!_dumped && ObjectDB.instance != null) {
                        _dumped = true;
                        List<string> all = new List<string>();
                        foreach (GameObject o in ObjectDB.instance.m_items) if (o != null) all.Add(o.name);
                        all.Sort(StringComparer.OrdinalIgnoreCase);
                        CoresPlugin.Log.LogInfo("cores: all " + all.Count + " items: " + string.Join(", ", all.ToArray()));
                    }
                }
            }
            return reqs.ToArray();
        }

        // Rewrites each registered core's description with the current powers.
        public static void ApplyDescriptions()
        {
            // The description is set to the text Words.T returns now, followed by the powers. This
            // replaces the "$cores_desc_" token set in Add. Kinds whose prefab or shared data is
            // missing, for example after a failed registration, are skipped.
            foreach (CoreKind spec in CoreKind.All)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(spec.Prefab);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                drop.m_itemData.m_shared.m_description = Words.T("cores_desc_" + spec.Key) + CoreInfo.Powers();
            }
        }

        // Adds the cores to every item stand that already takes a surtling core.
        public static void AllowOnStands()
        {
            // Stands are found through the network scene's prefab list, so without a scene nothing
            // can be extended.
            if (ZNetScene.instance == null) { CoresPlugin.Log.LogWarning("item stands: no scene yet, cores not added"); return; }

            List<ItemDrop> cores = new List<ItemDrop>();
            foreach (CoreKind spec in CoreKind.All)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(spec.Prefab);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null) cores.Add(drop);
            }

            int stands = 0;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                // Inactive children are searched too. A stand qualifies only if its list already
                // has an item named exactly "SurtlingCore". The Contains check stops a second run
                // from adding a core twice, though such stands are counted again.
                foreach (ItemStand stand in prefab.GetComponentsInChildren<ItemStand>(true))
                {
                    if (!stand.m_supportedItems.Exists(delegate(ItemDrop d) { return d != null && d.name == "SurtlingCore"; })) continue;
                    foreach (ItemDrop core in cores)
                        if (!stand.m_supportedItems.Contains(core)) stand.m_supportedItems.Add(core);
                    stands++;
                }
            }
            CoresPlugin.Log.LogInfo("item stands: " + cores.Count + " greater core(s) allowed on " + stands + " stand(s) that take a surtling core");
        }

        // Moves the core recipes to the configured station and level.
        public static void ApplyStation()
        {
            // If the setting maps to an empty internal name, station stays null and the recipes
            // are given no station. If the name is set but no such prefab exists, nothing changes,
            // not even the level.
            if (ObjectDB.instance == null) return;
            CraftingStation station = null;
            string internalName = CraftingStations.GetInternalName(CoreSettings.Station.Value);
            if (!string.IsNullOrEmpty(internalName))
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(internalName);
                station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                if (station == null)
                {
                    CoresPlugin.Log.LogWarning("cores: no crafting station '" + internalName + "' in this game; the recipes keep the station they had");
                    return;
                }
            }
            int changed = 0;
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                // Only recipes whose output prefab is one of the core kinds are touched. Vanilla
                // core recipes give CoreTier.None and are left alone.
                if (recipe == null || recipe.m_item == null || CoreInfo.FromPrefab(recipe.m_item.gameObject.name) == CoreTier.None) continue;
                recipe.m_craftingStation = station;
                recipe.m_minStationLevel = CoreSettings.StationLevel.Value;
                changed++;
            }
            if (changed > 0) CoresPlugin.Log.LogInfo("cores: " + changed + " recipe(s) set to " + CoreSettings.Station.Value + " level " + CoreSettings.StationLevel.Value);
        }

        public static void Register()
        {
            // Kinds are added in the order of CoreKind.All. A failure is logged inside Add and
            // does not stop the others.
            foreach (CoreKind spec in CoreKind.All) { Add(spec); }
        }

        // ------------------------------------------------------------------
        // One item, cloned from its vanilla base core.
        // ------------------------------------------------------------------
        static void Add(CoreKind spec)
        {
            // Name and description are localization tokens. Station and level are the settings'
            // values at creation; ApplyStation moves the recipes again later.
            ItemConfig cfg = new ItemConfig();
            cfg.Name = "$cores_name_" + spec.Key;
            cfg.Description = "$cores_desc_" + spec.Key;
            cfg.Amount = 1;
            cfg.CraftingStation = CraftingStations.GetInternalName(CoreSettings.Station.Value);
            cfg.MinStationLevel = CoreSettings.StationLevel.Value;
            cfg.Requirements = Resolve(spec);

            // CustomItem clones spec.Base under spec.Prefab. A null ItemPrefab means the clone
            // failed, and the item is neither shaped nor registered.
            CustomItem item = new CustomItem(spec.Prefab, spec.Base, cfg);
            if (item.ItemPrefab == null) { CoresPlugin.Log.LogError("Could not clone " + spec.Base + "; " + spec.Prefab + " not registered"); return; }

            // Apply reports whether the model was reshaped. Tint runs either way and skips
            // renderers carrying CoreShape's cage and crystal names. Effects are added only to a
            // reshaped model.
            bool patched = CoreShape.Apply(item.ItemPrefab, spec);
            Tint(item.ItemPrefab, spec.Tint, spec.Darken, spec.Glow, spec.Prefab);

            if (patched) CoreShape.Effects(item.ItemPrefab, spec);

            if (!ItemManager.Instance.AddItem(item)) { CoresPlugin.Log.LogError(spec.Prefab + " was rejected by ItemManager"); return; }

            ItemDrop.ItemData.SharedData shared = item.ItemDrop != null && item.ItemDrop.m_itemData != null
                ? item.ItemDrop.m_itemData.m_shared : null;
            if (patched && shared != null)
            {
                // The new icon is built at the base icon's pixels per unit, or 100 if the base has
                // none, so it draws at the same size.
                float ppu = shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] != null
                    ? shared.m_icons[0].pixelsPerUnit : 100f;
                shared.m_icons = new Sprite[] { CoreShape.Icon(spec, ppu) };
                return;
            }

            // Fallback: recolour the base item's icon.
            Icon(item, spec);
        }

        // Recolours every render property on the core that holds a colour,
        // its lights and its particles.
        static void Tint(GameObject prefab, Color tint, float darken, float glow, string label)
        {
            int renderers = 0, colours = 0, lights = 0;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // The cage keeps its own look.
                if (r.name == CoreShape.CageName) continue;

                // A disabled renderer that holds the crystal is left dark.
                Transform crystal = r.transform.Find(CoreShape.CrystalName);
                // Such a renderer is skipped entirely and is not counted.
                if (!r.enabled && crystal != null) continue;
                renderers++;

                // These materials are the asset's shared ones, which other objects can also use.
                // That is why the other renderers get new copies before painting. The crystal's
                // materials get no copy, so anything that uses those same material assets changes
                // with them.
                Material[] mats = r.sharedMaterials;
                if (mats == null) continue;
                // The crystal's own material is tinted in place.
                if (r.name == CoreShape.CrystalName)
                {
                    foreach (Material cm in mats)
                        if (cm != null) colours += Paint(cm, tint, darken, label, r.name);
                    continue;
                }
                // The copy keeps the array's length and leaves null slots null, so each material
                // still lines up with its submesh.
                Material[] owned = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    Material m = new Material(mats[i]);
                    colours += Paint(m, tint, darken, label, r.name);
                    owned[i] = m;
                }
                r.sharedMaterials = owned;
            }

            // Each light takes the tint as its colour. Its intensity is multiplied by glow, so a
            // glow of 1 keeps the base brightness.
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true)) { l.color = tint; l.intensity *= glow; lights++; }

            // Particles draw with their own start colour, so they are recoloured too.
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // The start colour becomes one fixed colour, replacing any gradient or random
                // range the base particles had.
                main.startColor = new ParticleSystem.MinMaxGradient(tint);
            }

            CoresPlugin.Log.LogInfo(string.Format("{0}: {1} renderer(s), {2} colour propert(ies) set, {3} light(s)", label, renderers, colours, lights));
        }

        // Recolours the glow colours of a material, keeping each one's
        // intensity, and logs which colour properties were set or left alone.
        static int Paint(Material m, Color tint, float darken, string label, string rendererName)
        {
            // Returns how many colour properties were set. A material with no shader is left as it
            // is and counts 0.
            Shader shader = m.shader;
            if (shader == null) return 0;

            int set = 0;
            StringBuilder glowed = new StringBuilder();
            StringBuilder left = new StringBuilder();

            // Where an emission map carried the tint, the emission colour is
            // written in white so it does not tint a second time.
            bool mapShifted = ShiftEmissionMap(m, tint, darken, label);

            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                // Only colour-typed properties are looked at. Vectors, floats and textures are
                // never touched here.
                if (shader.GetPropertyType(i) != ShaderPropertyType.Color) continue;
                string name = shader.GetPropertyName(i);
                if (!IsGlow(name)) { left.Append(name).Append(' '); continue; }

                Color current = m.GetColor(name);
                // The tint is rescaled to the peak of the colour already in place.
                float level = current.maxColorComponent;
                // A black or near-black colour is treated as full brightness, so it receives the
                // tint. Black (0,0,0) with tint (1, 0.5, 0) and darken 0.8 becomes (0.8, 0.4, 0).
                if (level < 0.001f) level = 1f;
                bool emission = name.IndexOf("Emissi", StringComparison.OrdinalIgnoreCase) >= 0;
                Color paint = mapShifted && emission ? Color.white : tint;
                float tv = paint.maxColorComponent;
                // The same guard stops a black tint from dividing by zero.
                if (tv < 0.001f) tv = 1f;
                // Worked example: a current colour of (0.2, 0.5, 0.1) has level 0.5. With tint (1,
                // 0.5, 0), tv 1 and darken 0.8, the result is (0.4, 0.2, 0). A shifted map is
                // darkened already, so its white is not darkened again.
                Color value = paint * (level / tv) * (mapShifted && emission ? 1f : darken);
                // The tint's alpha is dropped and the material's own alpha is kept.
                value.a = current.a;
                m.SetColor(name, value);
                glowed.Append(name).Append(' ');
                set++;
            }

            // Unity keeps emission in its own keyword-gated pass.
            if (set > 0) m.EnableKeyword("_EMISSION");

            CoresPlugin.Log.LogDebug(string.Format("  {0}: '{1}' shader '{2}' glow[{3}] left alone[{4}]",
                label,
                rendererName,
                shader.name,
                glowed.Length  > 0 ? glowed.ToString().Trim()  : "none",
                left.Length    > 0 ? left.ToString().Trim()   : "none"));
            return set;
        }

        // Base colours are never treated as glow; emission, tint, glow and rim
        // colours are.
        static bool IsGlow(string name)
        {
            // Names are matched by case-insensitive substring after the fixed list of base
            // colours. For example, "_EmissionColor" and "_RimColor" count as glow, while
            // "_BaseColor" does not.
            if (name == "_Color" || name == "_BaseColor" || name == "_SpecColor"
                || name == "_ShadowColor" || name == "_Color1" || name == "_Color2") return false;
            return name.IndexOf("Emissi", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Tint", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Rim", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static void Icon(CustomItem item, CoreKind spec)
        {
            ItemDrop drop = item.ItemDrop;
            // Only the first icon is recoloured, and the array is replaced by that one sprite.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;

            Sprite[] sprites = drop.m_itemData.m_shared.m_icons;
            if (sprites == null || sprites.Length == 0 || sprites[0] == null)
            {
                CoresPlugin.Log.LogWarning(spec.Prefab + ": base item has no icon to recolour");
                return;
            }
            Sprite tinted = Recolour(sprites[0], spec.Tint, spec.Darken, spec.Prefab);
            if (tinted != null) drop.m_itemData.m_shared.m_icons = new Sprite[] { tinted };
        }

        static Sprite Recolour(Sprite source, Color tint, float darken, string label)
        {
            Texture2D dup;
            // Reading the base icon can throw. The warning is logged and null is returned, so the
            // cloned base icon stays.
            try { dup = AssetUtils.DuplicateTexture(source); }
            catch (Exception e) { CoresPlugin.Log.LogWarning(label + ": could not read the base icon, " + e.Message); return null; }
            if (dup == null) return null;

            Shift(dup, tint, darken, label + " icon");

            // The sprite covers the whole texture, pivots at its centre and keeps the source's
            // pixels per unit.
            return Sprite.Create(dup, new Rect(0, 0, dup.width, dup.height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit, 0, SpriteMeshType.FullRect);
        }

        // Shifts each coloured texel to the tint's hue, keeping its own
        // brightness (scaled by darken) so the facets stay visible. Alpha is
        // never touched.
        static int Shift(Texture2D tex, Color tint, float darken, string label)
        {
            float th, ts, tv;
            Color.RGBToHSV(tint, out th, out ts, out tv);
            // How far each texel is pulled towards the tint's own saturation.
            const float pull = 0.4f;

            Color[] px = tex.GetPixels();
            int shifted = 0;
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i];
                // Texels that are almost fully transparent are left untouched.
                if (c.a <= 0.01f) continue;
                Color.RGBToHSV(c, out float h, out float s, out float v);
                if (s < 0.18f) continue;           // near-grey texels are left as they are
                // Example: a texel with saturation 0.6 and value 0.5, with a tint of saturation 1
                // and darken 0.8, becomes saturation 0.6×0.6 + 1×0.4 = 0.76 and value 0.4, in the
                // tint's hue.
                Color t = Color.HSVToRGB(th, Mathf.Clamp01(s * (1f - pull) + ts * pull), Mathf.Clamp01(v * darken));
                t.a = c.a;
                px[i] = t;
                shifted++;
            }

            tex.SetPixels(px);
            // Apply(true) also rebuilds the mipmaps, so the shifted colours show at every
            // distance.
            tex.Apply(true);

            CoresPlugin.Log.LogDebug(string.Format("{0}: {1} of {2} pixels shifted", label, shifted, px.Length));
            // The count lets ShiftEmissionMap tell a greyscale map, where it is 0, from a coloured
            // one.
            return shifted;
        }

        // Shifts the material's main texture (_MainTex or _BaseMap) and its
        // emission map. Reports whether the emission map took the tint.
        static bool ShiftEmissionMap(Material m, Color tint, float darken, string label)
        {
            // Only the first property that exists and holds a Texture2D is shifted. The loop stops
            // after it even if reading failed, and a failure is only logged.
            foreach (string name in new string[] { "_MainTex", "_BaseMap" })
            {
                if (!m.HasProperty(name)) continue;
                Texture2D tex = m.GetTexture(name) as Texture2D;
                if (tex == null) continue;
                try
                {
                    Texture2D dup = AssetUtils.DuplicateTexture(tex);
                    if (dup != null) { Shift(dup, tint, darken, label + " " + name); m.SetTexture(name, dup); }
                } catch (Exception e) { CoresPlugin.Log.LogWarning(label + ": could not read " + name + ", " + e.Message); }
                break;
            }

            // The first emission texture found decides the result. If it cannot be duplicated this
            // returns false, so the emission colour carries the tint instead.
            foreach (string name in new string[] { "_EmissionMap", "_EmissiveTex", "_GlowTex" })
            {
                if (!m.HasProperty(name)) continue;
                Texture2D tex = m.GetTexture(name) as Texture2D;
                if (tex == null) continue;
                Texture2D dup;
                try { dup = AssetUtils.DuplicateTexture(tex); }
                catch (Exception e) { CoresPlugin.Log.LogWarning(label + ": could not read " + name + ", " + e.Message); return false; }
                if (dup == null) return false;

                // Where the map is greyscale nothing moved and the emission
                // colour has to carry the tint instead.
                int moved = Shift(dup, tint, darken, label + " " + name);
                m.SetTexture(name, dup);
                if (moved == 0) CoresPlugin.Log.LogDebug(label + ": " + name + " is greyscale, colouring through _EmissionColor instead");
                // True only if at least one texel changed hue. In that case Paint writes the
                // emission colour as white, so the tint is not applied twice.
                return moved > 0;
            }
            return false;
        }
    }

    // One ingredient: the prefab names it may go by, the amount, and a
    // fragment to search item names for when none of them is found.
    internal struct CoreNeed {
        /// <summary>
        /// Names are tried in order, so the first one that exists is the one used.
        /// </summary>
        public string[] Names; public int Amount; public string Like;
        public CoreNeed(int amount, string like, params string[] names) { Amount = amount; Like = like; Names = names; }
    }
}
