// Stand-in for the Unity engine (UnityEngine): the base of every engine object, with
// Instantiate as Unity does it, a deep copy of a GameObject tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }

        public int GetInstanceID() { return _id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return _id; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { destroyed = true; }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        // Copies the whole tree of a GameObject (or of a component's GameObject); references
        // between objects of the tree point at their copies, assets stay shared.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original is GameObject g ? g : (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("only GameObjects and components are instantiated here");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component from) Copier.CopyFields(from, pair.Value, map);
            copy.transform.SetParent(parent, false);
            copy.AwakeTree();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }
    }

    // The field copying behind Instantiate: public and [SerializeField] fields are copied,
    // [Serializable] classes, arrays and lists by value, engine objects by reference, remapped
    // to their copies where they lie inside the copied tree.
    internal static class Copier
    {
        public static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(to, Value(f.GetValue(from), map));
                }
        }

        static object Value(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
            if (v is Array a)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Value(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && t.IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object e in list) copy.Add(Value(e, map));
                return copy;
            }
            if (!t.IsSerializable) return v;
            // v is already a boxed copy of a struct, so its fields are deepened in place.
            if (t.IsValueType) { CopyFields(v, v, map); return v; }
            object made = Activator.CreateInstance(t, true);
            CopyFields(v, made, map);
            return made;
        }
    }

    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
        public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
        public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
    }
}
