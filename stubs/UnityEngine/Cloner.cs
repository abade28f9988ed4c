// Stand-in for the engine's Instantiate: copies a GameObject with its children and components;
// fields are copied, and references into the copied hierarchy point at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Clone first builds the whole copied hierarchy, recording each source object against its copy
    /// in one map, and only then copies component fields. Because of that order, references to any
    /// object in the hierarchy resolve to the copies, whatever order the objects were copied in.
    /// </summary>
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            if (sourceRoot == null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, typeof(Object), map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            GameObject root = CopyHierarchy(sourceRoot, map);
            root.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, typeof(Component), map);
            if (root.activeInHierarchy && !root.isAsset)
                foreach (Component c in root.GetComponentsInChildren<Component>(false)) Messages.Wake(c);
            return map[original];
        }

        static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            if (!source.activeSelf) copy.SetActive(false);
            map[source] = copy;
            Transform from = source.transform, to = copy.transform;
            map[from] = to;
            to.localPos = from.localPos; to.localRot = from.localRot; to.localScl = from.localScl;
            foreach (Component c in source.components)
                if (!(c is Transform) && !c.destroyed) map[c] = copy.AddComponentInternal(c.GetType());
            foreach (Transform child in from.children)
            {
                Transform childCopy = CopyHierarchy(child.gameObject, map).transform;
                childCopy.parentTransform = to;
                to.children.Add(childCopy);
            }
            return copy;
        }

        static void CopyFields(object source, object target, Type stopAt, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != stopAt; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                    if (!f.IsLiteral) f.SetValue(target, Remap(f.GetValue(source), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            if (value is IDictionary dictionary && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                IDictionary copy = (IDictionary)Activator.CreateInstance(value.GetType());
                foreach (DictionaryEntry entry in dictionary) copy[Remap(entry.Key, map)] = Remap(entry.Value, map);
                return copy;
            }
            return value;
        }
    }
}
