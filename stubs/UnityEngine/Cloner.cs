// Stand-in for Unity's Instantiate: deep-copies a GameObject hierarchy with its components, copying
// their fields and pointing references inside the copied hierarchy at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CreateTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            copy.active = false;
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.active = original.active;
            var wake = new List<Component>();
            foreach (var pair in map) if (pair.Value is Component c && !(c is Transform)) wake.Add(c);
            foreach (var c in wake) if (c.gameObject.activeInHierarchy) Engine.Awaken(c);
            return copy;
        }

        static GameObject CreateTree(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            go.active = original.active; go.layer = original.layer; go.tag = original.tag;
            map[original] = go;
            var t = go.transform; var ot = original.transform;
            map[ot] = t;
            t.local = ot.local; t.localScale = ot.localScale; t.localRotation = ot.localRotation;
            if (t is RectTransform rt && ot is RectTransform ort) rt.CopyRect(ort);
            foreach (var c in original.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = go;
                go.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in ot.children)
            {
                var cc = CreateTree(child.gameObject, map);
                cc.transform.parentTransform = t;
                t.children.Add(cc.transform);
            }
            return go;
        }

        /// <summary>
        /// Unity copies only serialized fields (public or marked SerializeField, not readonly) and
        /// deep-copies serializable plain classes; here every instance field is copied, private
        /// ones included, and any object other than a Unity object, an array, a generic list or an
        /// event stays one shared instance between original and copy.
        /// </summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) { f.SetValue(to, f.GetValue(from)); continue; }
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Events.UnityEventBase e: return e.Copy();
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) nl.Add(Remap(item, map));
                    return nl;
                default: return value;
            }
        }
    }
}
