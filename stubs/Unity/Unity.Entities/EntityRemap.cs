// Stands in for Unity (Unity.Entities: entity reference patching done by Instantiate and command buffer playback).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Unity.Entities
{
    /// <summary>Finds and rewrites the Entity fields inside component values (nested structs included).</summary>
    internal static class EntityRemap
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>The instance fields of a value type that are, or contain, an Entity.</summary>
        private static FieldInfo[] EntityFields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached))
                {
                    return cached;
                }
                fieldCache[type] = Array.Empty<FieldInfo>();
                var list = new List<FieldInfo>();
                if (type.IsValueType && !type.IsPrimitive && !type.IsEnum)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        Type ft = field.FieldType;
                        if (ft == typeof(Entity) || (ft.IsValueType && !ft.IsPrimitive && !ft.IsEnum && !ft.IsPointer && EntityFields(ft).Length > 0))
                        {
                            list.Add(field);
                        }
                    }
                }
                FieldInfo[] result = list.ToArray();
                fieldCache[type] = result;
                return result;
            }
        }

        public static bool HasEntityFields(Type type) => EntityFields(type).Length > 0;

        /// <summary>Returns the value with every Entity inside it passed through <paramref name="map"/>.</summary>
        public static T Apply<T>(T value, Func<Entity, Entity> map)
        {
            if (value is Entity e)
            {
                return (T)(object)map(e);
            }
            FieldInfo[] fields = EntityFields(typeof(T));
            if (fields.Length == 0)
            {
                return value;
            }
            return (T)ApplyBoxed(value, map);
        }

        private static object ApplyBoxed(object boxed, Func<Entity, Entity> map)
        {
            foreach (FieldInfo field in EntityFields(boxed.GetType()))
            {
                object inner = field.GetValue(boxed);
                if (inner is Entity e)
                {
                    field.SetValue(boxed, map(e));
                }
                else
                {
                    field.SetValue(boxed, ApplyBoxed(inner, map));
                }
            }
            return boxed;
        }
    }
}
