// Stand-in for the absent scene files: after a scene builder adds a script, each serialized field
// of it that holds a GameObject or component and is null gets a blank placeholder (a child named
// after the field with that component); a script type already in the scene is reused so panels that
// point at each other meet; *Prefab/*Template fields get a placeholder outside the scene (an asset);
// a ScriptableObject field is read from Resources/Assets/<TypeName>.json where that file ships; a field
// the builder marks with EngineLoop.LeaveUnassigned stays empty, as a scene file can leave it.
// Also the cloning behind Object.Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Placeholders
    {
        private static readonly Assembly StubAssembly = typeof(Object).Assembly;

        private static readonly List<(Object target, string field)> _unassigned = new List<(Object, string)>();

        /// <summary>A field the scene file leaves empty: no placeholder is made for it.</summary>
        internal static void LeaveUnassigned(Object target, string field) => _unassigned.Add((target, field));

        internal static void ClearUnassigned() => _unassigned.Clear();

        private static bool IsUnassigned(Object target, string field)
        {
            foreach (var (t, f) in _unassigned)
                if (ReferenceEquals(t, target) && f == field) return true;
            return false;
        }

        internal static bool IsPrefabField(string name)
            => name.EndsWith("Prefab", StringComparison.OrdinalIgnoreCase) || name.EndsWith("Template", StringComparison.OrdinalIgnoreCase);

        /// <summary>Fills a scene script's empty reference fields.</summary>
        internal static void Fill(MonoBehaviour b) => Fill(b, null, 0);

        private static void Fill(MonoBehaviour b, GameObject prefabRoot, int depth)
        {
            if (depth > 8 || b.GetType().Assembly == StubAssembly) return;
            foreach (var f in JsonUtility.SerializedFields(b.GetType()))
            {
                if (f.DeclaringType.Assembly == StubAssembly || f.GetCustomAttribute<HideInInspector>() != null) continue;
                if (IsUnassigned(b, f.Name)) continue;
                var t = f.FieldType;
                if (!(f.GetValue(b) is Object current) || Object.IsNull(current))
                {
                    Object value = null;
                    if (typeof(ScriptableObject).IsAssignableFrom(t))
                        value = Resources.Load("Assets/" + t.Name, t);
                    else if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t))
                        value = Make(b, f.Name, t, prefabRoot, depth);
                    if (value != null) f.SetValue(b, value);
                }
            }
        }

        private static Object Make(MonoBehaviour owner, string fieldName, Type t, GameObject prefabRoot, int depth)
        {
            bool prefab = prefabRoot == null && IsPrefabField(fieldName);
            if (!prefab && typeof(MonoBehaviour).IsAssignableFrom(t) && t.Assembly != StubAssembly)
            {
                var existing = prefabRoot == null
                    ? EngineLoop.SceneObjects().SelectMany(g => g._components)
                    : EngineLoop.Subtree(prefabRoot).SelectMany(g => g._components);
                var found = existing.FirstOrDefault(c => t.IsInstanceOfType(c) && !Object.IsNull(c));
                if (found != null) return found;
            }
            var concrete = Concrete(t);
            if (concrete == null) return null;

            bool wasAsset = EngineLoop.CreatingAsset;
            EngineLoop.CreatingAsset = prefab || prefabRoot != null;
            try
            {
                var go = new GameObject(fieldName);
                if (!prefab) go.transform.SetParent(owner.transform, false);
                if (t == typeof(GameObject)) return go;
                if (typeof(Transform).IsAssignableFrom(t)) return go.transform;
                var c = go.AddComponent(concrete);
                var root = prefab ? go : prefabRoot;
                if (root != null)
                    foreach (var s in go.GetComponents<MonoBehaviour>()) Fill(s, root, depth + 1);
                return c;
            }
            finally { EngineLoop.CreatingAsset = wasAsset; }
        }

        private static readonly Dictionary<Type, Type> _concrete = new Dictionary<Type, Type>();

        /// <summary>The type to create for a field: itself, or for an abstract engine type the first concrete stand-in deriving from it.</summary>
        private static Type Concrete(Type t)
        {
            if (t == typeof(GameObject) || !t.IsAbstract) return t;
            if (_concrete.TryGetValue(t, out var c)) return c;
            c = t.Assembly.GetTypes().Where(x => t.IsAssignableFrom(x) && !x.IsAbstract && !x.IsGenericTypeDefinition)
                .OrderBy(x => Depth(x)).ThenBy(x => x.Name, StringComparer.Ordinal).FirstOrDefault();
            return _concrete[t] = c;
        }

        private static int Depth(Type t) { int d = 0; for (; t != null; t = t.BaseType) d++; return d; }
    }

    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneTree(go, parent, worldPositionStays, pose, null);
            if (original is Component comp)
            {
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                CloneTree(comp.gameObject, parent, worldPositionStays, pose, map);
                return (Object)map[comp];
            }
            // An Object that is neither a GameObject nor a component comes back as a new instance
            // of its type named with "(Clone)"; only a ScriptableObject also gets its serialized
            // fields copied, so a cloned Material, Texture2D or Sprite keeps none of its data,
            // unlike Unity, which duplicates the asset.
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            copy.name = original.name + "(Clone)";
            if (original is ScriptableObject)
            {
                var m = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                CopyFields(original, copy, m, 0);
            }
            return copy;
        }

        private static GameObject CloneTree(GameObject original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose,
                                            Dictionary<object, object> map)
        {
            map = map ?? new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            bool wasAsset = EngineLoop.CreatingAsset;
            EngineLoop.CreatingAsset = false;
            GameObject root;
            var pairs = new List<(Component from, Component to)>();
            try
            {
                root = CreateCopies(original, map, pairs, true);
                foreach (var (from, to) in pairs) CopyFields(from, to, map, 0);
                if (parent != null) root.transform.SetParent(parent, worldStays);
                if (pose.HasValue) { root.transform.position = pose.Value.pos; root.transform.rotation = pose.Value.rot; }
            }
            finally { EngineLoop.CreatingAsset = wasAsset; }

            foreach (var (_, to) in pairs)
                if (to is MonoBehaviour b) EngineLoop.ComponentAdded(b);
            return root;
        }

        private static GameObject CreateCopies(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs, bool isRoot)
        {
            var dst = new GameObject(isRoot ? src.name + "(Clone)" : src.name) { tag = src.tag, layer = src.layer };
            dst._activeSelf = src._activeSelf;
            map[src] = dst;
            map[src.transform] = dst.transform;
            var st = src.transform; var dt = dst.transform;
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            if (st is RectTransform sr && dt is RectTransform dr)
            {
                dr.sizeDelta = sr.sizeDelta; dr.anchorMin = sr.anchorMin; dr.anchorMax = sr.anchorMax; dr.pivot = sr.pivot;
                dr.offsetMin = sr.offsetMin; dr.offsetMax = sr.offsetMax;
            }
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                dst.AttachComponent(nc);
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (Transform child in st)
            {
                var cc = CreateCopies(child.gameObject, map, pairs, false);
                cc.transform._parent = dt;
                dt._children.Add(cc.transform);
            }
            return dst;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            foreach (var f in JsonUtility.SerializedFields(from.GetType()))
            {
                // UnityEvent fields are skipped, so a clone's events start with whatever its
                // constructor gives and keep none of the original's listeners, unlike Unity, which
                // copies a UnityEvent's serialized listeners into the clone.
                if (typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(f.FieldType)) continue;
                if (TryCopyValue(f.GetValue(from), f.FieldType, map, depth, out var v)) f.SetValue(to, v);
            }
        }

        private static bool TryCopyValue(object v, Type type, Dictionary<object, object> map, int depth, out object result)
        {
            result = null;
            if (v == null) return true;
            if (v is Object o) { result = Object.IsNull(o) ? null : map.TryGetValue(o, out var m) ? m : o; return true; }
            var vt = v.GetType();
            if (vt.IsPrimitive || vt.IsEnum || vt.IsValueType || v is string) { result = v; return true; }
            if (v is UnityEngine.Events.UnityEventBase) return false;
            if (depth > 10) return false;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(vt.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    if (TryCopyValue(arr.GetValue(i), vt.GetElementType(), map, depth + 1, out var e)) copy.SetValue(e, i);
                result = copy; return true;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                var et = vt.GetGenericArguments()[0];
                foreach (var item in (IList)v)
                    list.Add(TryCopyValue(item, et, map, depth + 1, out var e) ? e : null);
                result = list; return true;
            }
            if (vt.GetCustomAttribute<SerializableAttribute>() != null && !(v is IDictionary) && !(v is Delegate))
            {
                var copy = Activator.CreateInstance(vt, true);
                CopyFields(v, copy, map, depth + 1);
                result = copy; return true;
            }
            return false;
        }
    }
}
