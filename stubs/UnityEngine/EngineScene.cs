// The engine's stand-in (UnityEngine): the one scene and its frame loop. It keeps every live object,
// sends MonoBehaviour messages in the engine's order (Awake and OnEnable when a component comes alive
// in an active object, Start before its first Update, then Update, coroutines, LateUpdate and OnGUI),
// steps coroutines and Invoke calls, copies objects for Instantiate and destroys them at the end of
// the frame. The host (stubs/Host) drives it through RunFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class EngineScene
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Routine> s_routines = new List<Routine>();
        private static readonly List<Invocation> s_invokes = new List<Invocation>();
        private static readonly List<(Object obj, float at)> s_pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        internal static Action<Exception, string> OnException = (e, where) => Debug.LogException(e);

        private sealed class Routine { public MonoBehaviour owner; public Coroutine handle; public Stack<IEnumerator> stack = new Stack<IEnumerator>(); public float waitUntil; public bool waitEndOfFrame; public Coroutine waitFor; }
        private sealed class Invocation { public MonoBehaviour owner; public string method; public float at; public float repeat; }

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static IEnumerable<GameObject> AllObjects() { foreach (var go in s_objects.ToArray()) if (!go.m_destroyed) yield return go; }
        internal static IEnumerable<GameObject> Roots() { foreach (var go in AllObjects()) if (go.transform.parent == null) yield return go; }

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var l = new List<T>();
            foreach (var o in FindAll(typeof(T), includeInactive)) l.Add((T)o);
            return l;
        }
        internal static List<Object> FindAll(Type t, bool includeInactive)
        {
            var l = new List<Object>();
            foreach (var go in s_objects.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (t.IsInstanceOfType(go)) l.Add(go);
                foreach (var c in go.m_components)
                    if (!c.m_destroyed && t.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) l.Add(c);
            }
            return l;
        }

        private static MethodInfo Message(Type t, string name)
        {
            if (s_methods.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
            {
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return s_methods[(t, name)] = m;
        }
        // A message with one argument (OnTriggerEnter(Collider), OnCollisionEnter(Collision), ...) to every running script of the object.
        internal static void SendAll(GameObject go, string name, object arg)
        {
            if (go == null || !go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed || !mb.enabled) continue;
                MethodInfo m = null;
                for (var k = mb.GetType(); k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
                    foreach (var cand in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (cand.Name == name && cand.GetParameters().Length <= 1) { m = cand; break; }
                if (m == null) continue;
                try { m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg }); }
                catch (TargetInvocationException e) { OnException(e.InnerException ?? e, mb.GetType().FullName + "." + name); }
            }
        }
        internal static void Send(MonoBehaviour mb, string name)
        {
            var m = Message(mb.GetType(), name);
            if (m == null) return;
            try
            {
                if (m.Invoke(mb, null) is IEnumerator e && (name == "Start")) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) when (e.InnerException is ExitGUIException) { }
            catch (TargetInvocationException e) { OnException(e.InnerException ?? e, mb.GetType().FullName + "." + name); }
        }

        // A component has been added: it comes alive now if its object is active.
        internal static void Added(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                s_behaviours.Add(mb);
                if (c.gameObject.activeInHierarchy) Wake(mb);
            }
        }
        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.m_awoken) { mb.m_awoken = true; Send(mb, "Awake"); }
            if (mb.enabled && !mb.m_destroyed && mb.gameObject.activeInHierarchy) Send(mb, "OnEnable");
        }
        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) { if (!mb.m_awoken) Wake(mb); else Send(mb, "OnEnable"); }
            else Send(mb, "OnDisable");
        }
        internal static void ActiveChanged(GameObject go, bool before)
        {
            bool now = go.activeInHierarchy;
            if (before == now) return;
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb.gameObject.activeInHierarchy != now) continue;
                if (now) Wake(mb);
                else if (mb.enabled && mb.m_awoken) { Send(mb, "OnDisable"); StopAllCoroutines(mb); }
            }
        }

        internal static void Destroy(Object o, float t)
        {
            if (ReferenceEquals(o, null) || o.m_destroyed) return;
            s_pendingDestroy.Add((o, Time.time + t));
        }
        /// <summary>
        /// A Transform passed here is removed like any other component, leaving its object without
        /// one; Unity refuses to destroy a Transform and logs an error instead.
        /// </summary>
        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o.m_destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform ch in go.transform.m_children.ToArray()) DestroyNow(ch.gameObject);
                bool active = go.activeInHierarchy;
                foreach (var c in go.m_components.ToArray()) KillComponent(c, active);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.m_destroyed = true;
                s_objects.Remove(go);
            }
            else if (o is Component c) { KillComponent(c, c.gameObject != null && c.gameObject.activeInHierarchy); c.gameObject?.m_components.Remove(c); }
            else o.m_destroyed = true;
        }
        private static void KillComponent(Component c, bool active)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (active && mb.enabled && mb.m_awoken) Send(mb, "OnDisable");
                if (mb.m_awoken) Send(mb, "OnDestroy");
                StopAllCoroutines(mb); CancelInvoke(mb, null);
                s_behaviours.Remove(mb);
            }
            c.m_destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator e)
        {
            if (e == null) return null;
            var r = new Routine { owner = owner, handle = new Coroutine { m_routine = e, m_owner = owner } };
            r.stack.Push(e);
            Step(r);   // a coroutine runs to its first yield at once
            if (!r.handle.m_done) s_routines.Add(r);
            return r.handle;
        }
        internal static void StopCoroutine(MonoBehaviour owner, Coroutine c, IEnumerator e)
        {
            foreach (var r in s_routines.ToArray())
                if (r.owner == (object)owner && (r.handle == (object)c || (e != null && r.handle.m_routine == e))) { r.handle.m_done = true; s_routines.Remove(r); }
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var r in s_routines.ToArray()) if (ReferenceEquals(r.owner, owner)) { r.handle.m_done = true; s_routines.Remove(r); }
        }
        private static bool Waiting(Routine r)
        {
            if (r.waitFor != null && !r.waitFor.m_done) return true;
            r.waitFor = null;
            return Time.time < r.waitUntil;
        }
        private static void Step(Routine r)
        {
            while (r.stack.Count > 0)
            {
                var top = r.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { OnException(e, r.owner?.GetType().FullName + " coroutine"); r.stack.Clear(); break; }
                if (!more) { r.stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null: return;
                    case WaitForSeconds w: r.waitUntil = Time.time + w.m_Seconds; return;
                    case WaitForEndOfFrame _: r.waitEndOfFrame = true; return;
                    case Coroutine c: r.waitFor = c; return;
                    case IEnumerator nested: r.stack.Push(nested); continue;
                    // Any other yielded value, WaitForFixedUpdate included, resumes at the next
                    // frame's coroutine step after Update; Unity resumes a WaitForFixedUpdate
                    // right after the next physics step.
                    default: return;
                }
            }
            r.handle.m_done = true;
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat) => s_invokes.Add(new Invocation { owner = owner, method = method, at = Time.time + time, repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour owner, string method) => s_invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));

        // Scripts run in their [DefaultExecutionOrder] (lower first), otherwise in the order they were added.
        private static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        private static int Order(Type t)
        {
            if (!s_order.TryGetValue(t, out int o)) s_order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
        private static MonoBehaviour[] Ordered(List<MonoBehaviour> l)
        {
            var a = l.ToArray(); var keys = new (int, int)[a.Length];
            for (int i = 0; i < a.Length; i++) keys[i] = (Order(a[i].GetType()), i);
            Array.Sort(keys, a);
            return a;
        }
        private static bool Runs(MonoBehaviour mb) => !mb.m_destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        // One frame of the engine: the clock, Start, FixedUpdate, Update, Invoke, coroutines, LateUpdate,
        // OnGUI, end-of-frame coroutines, then the destroys that are due.
        internal static void RunFrame(float dt)
        {
            // deltaTime is never capped: Unity limits it by Time.maximumDeltaTime, which also
            // limits how many FixedUpdate steps the loop below runs after one long frame, while
            // here every step that is due is run.
            Time.deltaTime = dt * Time.timeScale; Time.unscaledDeltaTime = dt;
            Time.time += Time.deltaTime; Time.unscaledTime += dt; Time.frameCount++;
            var snapshot = Ordered(s_behaviours);
            foreach (var mb in snapshot) if (Runs(mb) && !mb.m_started) { mb.m_started = true; Send(mb, "Start"); }
            Time.inFixedTimeStep = true;
            var fixedOnes = Array.FindAll(snapshot, mb => Message(mb.GetType(), "FixedUpdate") != null);
            for (float f = Time.fixedTime; f + Time.fixedDeltaTime <= Time.time; f += Time.fixedDeltaTime)
            {
                Time.fixedTime = f + Time.fixedDeltaTime;
                foreach (var mb in fixedOnes) if (Runs(mb) && mb.m_started) Send(mb, "FixedUpdate");
                Physics.Move(Time.fixedDeltaTime);
                Physics.Contacts();
            }
            Time.inFixedTimeStep = false;
            foreach (var mb in snapshot) if (Runs(mb) && mb.m_started) Send(mb, "Update");
            foreach (var inv in s_invokes.ToArray())
            {
                if (Time.time < inv.at || !s_invokes.Contains(inv)) continue;
                if (inv.repeat > 0f) inv.at += inv.repeat; else s_invokes.Remove(inv);
                if (inv.owner == null) { s_invokes.Remove(inv); continue; }
                var m = inv.owner.GetType().GetMethod(inv.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                try { m?.Invoke(inv.owner, null); } catch (TargetInvocationException e) { OnException(e.InnerException ?? e, inv.method); }
            }
            StepRoutines(false);
            foreach (var mb in snapshot) if (Runs(mb) && mb.m_started) Send(mb, "LateUpdate");
            try { Application.BeforeRender(); } catch (Exception e) { OnException(e, "Application.onBeforeRender"); }
            foreach (var ev in GUI.FrameEvents()) { Event.current = ev; foreach (var mb in snapshot) if (Runs(mb) && mb.m_started) { GUI.BeginOnGUI(); Send(mb, "OnGUI"); } }
            StepRoutines(true);
            foreach (var d in s_pendingDestroy.ToArray()) if (d.at <= Time.time) { s_pendingDestroy.Remove(d); DestroyNow(d.obj); }
            Input.EndFrame();
        }
        private static void StepRoutines(bool endOfFrame)
        {
            foreach (var r in s_routines.ToArray())
            {
                if (!s_routines.Contains(r)) continue;
                if (r.owner == null || !r.owner.gameObject.activeInHierarchy) { if (r.owner == null) s_routines.Remove(r); continue; }
                if (r.waitEndOfFrame != endOfFrame) continue;
                if (Waiting(r)) continue;
                r.waitEndOfFrame = false;
                Step(r);
                if (r.handle.m_done) s_routines.Remove(r);
            }
        }

        // Instantiate: a real copy of the object with its children and components. Engine components
        // copy every field; the game's and the mod's copy their serialized fields (public, or marked
        // [SerializeField]), deep-copying [Serializable] classes and lists, as the engine does. A
        // reference into the copied tree points at the copy.
        internal static Object Clone(Object original, Transform parent, bool place, Vector3 pos, Quaternion rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(srcGo, map);
            copy.name = srcGo.name + "(Clone)";
            var tr = copy.transform;
            if (parent != null) { tr.m_parent = parent; parent.m_children.Add(tr); }
            if (place) { tr.position = pos; tr.rotation = rot; }
            else if (parent != null) { tr.localPosition = srcGo.transform.localPosition; tr.localRotation = srcGo.transform.localRotation; }
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
                if (kv.Value is Component c && !(c is Transform)) CopyFields(kv.Key, c, map);
            if (copy.activeInHierarchy)
                foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) if (mb.gameObject.activeInHierarchy) Wake(mb);
            return original is Component oc ? (Object)map[oc] : copy;
        }
        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(true) { name = src.name, tag = src.tag, layer = src.layer };
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            foreach (var c in src.m_components)
            {
                if (c.m_destroyed) continue;
                var nc = go.AddComponentRaw(c.GetType());
                if (nc is Transform nt) { var st = (Transform)c; nt.localPosition = st.localPosition; nt.localRotation = st.localRotation; nt.localScale = st.localScale; if (nt is RectTransform nr) nr.CopyFrom((RectTransform)st); }
                if (nc is MonoBehaviour) s_behaviours.Add((MonoBehaviour)nc);
                map[c] = nc;
            }
            s_objects.Add(go);
            foreach (var ch in src.transform.m_children)
            {
                if (ch.m_destroyed) continue;
                var cc = CopyTree(ch.gameObject, map);
                cc.transform.m_parent = go.transform; go.transform.m_children.Add(cc.transform);
            }
            return go;
        }
        private static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;
        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (t == typeof(Behaviour) || t == typeof(MonoBehaviour)) { if (f.Name.Contains("enabled")) f.SetValue(dst, f.GetValue(src)); continue; }
                    if (!engine && (f.IsNotSerialized || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null))) continue;
                    if (f.IsInitOnly && !engine) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, engine));
                }
            }
        }
        private static object CopyValue(object v, Dictionary<object, object> map, bool shallow)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType && IsEngineType(t)) return v;
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, shallow), i);
                return na;
            }
            if (v is IEngineData data) return data.Copy();
            if (shallow) return v;
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in list) nl.Add(CopyValue(e, map, false));
                return nl;
            }
            if (t.IsSerializable && !t.IsValueType && !(v is Delegate) && t.Namespace?.StartsWith("System") != true)
            {
                // Each source object is copied once and reused, so two fields sharing one instance
                // still share its copy; Unity serializes such classes by value, so after
                // Instantiate they hold separate copies.
                if (map.TryGetValue(v, out var done)) return done;
                var nv = Activator.CreateInstance(t, true);
                map[v] = nv;
                for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                    foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)) f.SetValue(nv, CopyValue(f.GetValue(v), map, false));
                return nv;
            }
            if (t.IsValueType)
            {
                object boxed = v;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(boxed, CopyValue(f.GetValue(v), map, false));
                return boxed;
            }
            // Anything left, such as a Dictionary or a class without [Serializable], is returned
            // as the same instance and shared by original and copy; Unity does not serialize those
            // fields, so its copy keeps the value its own field initializer gave.
            return v;
        }
        private static Object CloneAsset(Object original)
        {
            var t = original.GetType();
            var own = original.CopyAsset();
            if (own != null) { own.name = original.name + "(Clone)"; return own; }
            var copy = (Object)Activator.CreateInstance(t, true);
            // Every field is copied, serialized or not, and only arrays and IEngineData values get
            // copies of their own, while lists and other objects are shared with the original; for
            // a ScriptableObject, Unity copies only the serialized fields and gives the copy its
            // own lists and [Serializable] objects.
            for (var k = t; k != null && k != typeof(Object); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, CopyValue(f.GetValue(original), new Dictionary<object, object>(ReferenceEqualityComparer.Instance), true));
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }

    // Data that an engine component keeps in a class of its own: copied, not shared, by Instantiate.
    internal interface IEngineData { object Copy(); }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
