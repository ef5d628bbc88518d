/*
 * Looks up types, methods and fields by name through Harmony's AccessTools and turns every miss
 * into an InvalidOperationException naming what was missing, so a bad name fails at setup rather
 * than as a null later. Bind wraps a found method in a delegate, and Hook wraps a non-public
 * static method as a Harmony patch.
 */
using System;

namespace WelmemexCore
{
    internal static class Reflect
    {
        public static Type RequireType(string fullName)
        {
            Type type = HarmonyLib.AccessTools.TypeByName(fullName);
            if (type == null)
            {
                throw new InvalidOperationException("Type not found: " + fullName);
            }
            return type;
        }

        public static System.Reflection.MethodInfo RequireMethod(Type type, string name, Type[] parameters)
        {
            if (type == null)
            {
                throw new InvalidOperationException("Method " + name + " asked for on a type that is not there");
            }
            System.Reflection.MethodInfo method = HarmonyLib.AccessTools.Method(type, name, parameters);
            if (method == null)
            {
                throw new InvalidOperationException("Method not found: " + type.FullName + "." + name);
            }
            return method;
        }

        public static System.Reflection.FieldInfo RequireField(Type type, string name)
        {
            if (type == null)
            {
                throw new InvalidOperationException("Field " + name + " asked for on a type that is not there");
            }
            System.Reflection.FieldInfo field = HarmonyLib.AccessTools.Field(type, name);
            if (field == null)
            {
                throw new InvalidOperationException("Field not found: " + type.FullName + "." + name);
            }
            return field;
        }

        public static T Bind<T>(Type type, string name, Type[] parameters) where T : class
        {
            // No target object is passed, so this only binds static methods; T must be a delegate
            // type matching the method, or CreateDelegate throws.
            return (T)(object)Delegate.CreateDelegate(typeof(T), RequireMethod(type, name, parameters));
        }

        public static HarmonyLib.HarmonyMethod Hook(Type owner, string name)
        {
            // These flags find only non-public static methods, so a public hook is reported as not
            // found; two overloads with this name make GetMethod throw.
            System.Reflection.MethodInfo method = owner.GetMethod(name,
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (method == null)
            {
                throw new InvalidOperationException("Hook not found: " + owner.FullName + "." + name);
            }
            return new HarmonyLib.HarmonyMethod(method);
        }
    }
}
