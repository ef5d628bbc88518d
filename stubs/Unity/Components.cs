// Stand-in for the Unity engine (UnityEngine): renderers, mesh filters, lights and cameras.
// Nothing is drawn; each holds what a renderer would draw with.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private Material[] _materials = new Material[0];
        [SerializeField] private ShadowCastingMode _shadowCastingMode = ShadowCastingMode.On;
        [SerializeField] private bool _receiveShadows = true;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public ShadowCastingMode shadowCastingMode { get { return _shadowCastingMode; } set { _shadowCastingMode = value; } }
        public bool receiveShadows { get { return _receiveShadows; } set { _receiveShadows = value; } }

        // The array is copied both ways, as the engine does.
        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.CopyFrom(_block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { _block.CopyFrom(properties); }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh _mesh;
        public Mesh sharedMesh { get { return _mesh; } set { _mesh = value; } }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
        public float shadowStrength = 1f;
        public LightRenderMode renderMode;
        public int cullingMask = -1;
    }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> All = new List<Camera>();

        public Camera() { All.Add(this); }

        // The first enabled camera tagged MainCamera whose object is active.
        public static Camera main
        {
            get
            {
                All.RemoveAll(c => c.destroyed);
                foreach (Camera c in All)
                    if (c.gameObject != null && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }
    }
}
