/*
 * Builds and adjusts Unity rendering pieces: mesh objects under a parent, textures made from pixel
 * arrays, material texture and blend settings, and small pixel readbacks from any texture. Each
 * method works on its own arguments and keeps no state between calls.
 */
using System;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace WelmemexCore
{
    internal static class Looks
    {
        public static GameObject Part(Transform parent, string name, int layer, Mesh mesh, params Material[] looks)
        {
            GameObject part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            part.layer = layer;
            // Passing false keeps the local position, rotation and scale as they are, so the part
            // sits at the parent's origin.
            part.transform.SetParent(parent, false);
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            part.GetComponent<MeshRenderer>().sharedMaterials = looks;
            return part;
        }

        public static Texture2D Picture(string name, int width, int height, Color[] pixels,
            bool mipmaps, TextureWrapMode wrap, FilterMode filter = FilterMode.Bilinear)
        {
            Texture2D picture = new Texture2D(width, height, TextureFormat.RGBA32, mipmaps);
            picture.filterMode = filter;
            picture.SetPixels(pixels);
            // Apply uploads the pixels, and with mipmaps true it also rebuilds the mip levels from
            // them; SetPixels needs exactly width times height colors.
            picture.Apply(mipmaps);
            if (name != null)
            {
                picture.name = name;
            }
            picture.wrapMode = wrap;
            return picture;
        }

        public static void StripTextures(Material m)
        {
            // Only these names are cleared, and only where the shader has them; other texture
            // slots keep their textures.
            string[] pictures = {
                "_MainTex", "_BaseMap", "_EmissionMap", "_EmissiveTex", "_GlowTex",
                "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap"
            };
            foreach (string p in pictures)
            {
                if (m.HasProperty(p))
                {
                    m.SetTexture(p, null);
                }
            }
            // These keywords are turned off with the maps so the shader stops sampling the normal
            // and metallic maps that were just removed.
            m.DisableKeyword("_NORMALMAP");
            m.DisableKeyword("_METALLICGLOSSMAP");
        }

        public static void ClearTextures(Material m, string keep = null)
        {
            Shader s = m.shader;
            // Unlike StripTextures, this walks every texture property the shader declares; with
            // keep null, all of them are cleared.
            for (int i = 0; i < s.GetPropertyCount(); i++)
            {
                if (s.GetPropertyType(i) != Rendering.ShaderPropertyType.Texture)
                {
                    continue;
                }
                string name = s.GetPropertyName(i);
                if (name != keep)
                {
                    m.SetTexture(name, null);
                }
            }
        }

        public static void Fade(Material m, int queue)
        {
            if (m.HasProperty("_Mode"))
            {
                m.SetFloat("_Mode", 2f);
            }
            m.SetInt("_SrcBlend", (int)Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writes are off so a faded surface does not hide what is drawn behind it later
            // in the queue.
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetOverrideTag("RenderType", "Transparent");
            m.renderQueue = queue;
        }

        public static Color Full(Color c)
        {
            // The largest channel is scaled to 1, for example (0.2, 0.4, 0.1) times 2.5 gives
            // (0.5, 1, 0.25); the 0.001 floor stops a divide by zero, so black stays black.
            c *= 1f / Mathf.Max(0.001f, c.maxColorComponent);
            c.a = 1f;
            return c;
        }

        public static Color32[] ReadSmall(Texture picture, int n)
        {
            RenderTexture small = RenderTexture.GetTemporary(n, n, 0, RenderTextureFormat.ARGB32);
            // The active target is saved and put back in finally, so the caller's render target is
            // unchanged even if a step throws.
            RenderTexture before = RenderTexture.active;
            try
            {
                // Blit scales the whole source into the n by n target, so the result is a shrunken
                // view and not a crop.
                Graphics.Blit(picture, small);
                RenderTexture.active = small;
                Texture2D copy = new Texture2D(n, n, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0f, 0f, n, n), 0, 0);
                copy.Apply(false);
                Color32[] pixels = copy.GetPixels32();
                UnityEngine.Object.Destroy(copy);
                return pixels;
            }
            finally
            {
                RenderTexture.active = before;
                RenderTexture.ReleaseTemporary(small);
            }
        }
    }
}
