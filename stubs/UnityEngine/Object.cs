// Stand-in for the Unity engine (UnityEngine.dll), which cannot be had here: objects, the
// GameObject/Transform hierarchy, components and Instantiate/Destroy, as far as the plug-ins and
// UI_Lib use them. Not the engine; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
	public class Object
	{
		[NonSerialized] internal bool destroyed;
		[SerializeField] private string m_Name = "";

		public virtual string name { get => m_Name; set => m_Name = value; }

		internal virtual bool Alive => !destroyed;

		public static implicit operator bool(Object o) => o is object && o.Alive;
		public static bool operator ==(Object a, Object b) => (a is null || !a.Alive) ? (b is null || !b.Alive) : ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive;
		public override int GetHashCode() => base.GetHashCode();
		public override string ToString() => name;

		public static void Destroy(Object obj) { if (obj) Engine.destroyQueue.Add(obj); }
		public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
		internal virtual void DestroyNow() => destroyed = true;

		/// <summary>A deep copy: a GameObject with its children and components, fields that pointed into
		/// the original hierarchy pointing into the copy.</summary>
		public static T Instantiate<T>(T original) where T : Object
		{
			if (original is Component c) return (T)c.gameObject.CloneTree()[c];
			if (original is GameObject g) return (T)g.CloneTree()[g];
			var copy = (T)Activator.CreateInstance(original.GetType(), true);
			CopyFields(original, copy, null);
			copy.name = original.name + "(Clone)";
			return copy;
		}

		// What the engine serializes: public and [SerializeField] fields, not [NonSerialized] ones.
		internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
		{
			for (var t = src.GetType(); t != typeof(object); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
						f.SetValue(dst, CopyValue(f.GetValue(src), map));
		}

		internal static object CopyValue(object v, Dictionary<Object, Object> map)
		{
			switch (v)
			{
				case Object o: return map != null && map.TryGetValue(o, out var r) ? r : o;
				case UnityEventBase e: return e.Clone(map);
				case Array a:
					var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
					for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
					return arr;
				case IDictionary d:
					var dic = (IDictionary)Activator.CreateInstance(v.GetType());
					foreach (DictionaryEntry e in d) dic[e.Key] = CopyValue(e.Value, map);
					return dic;
				case IList l:
					var list = (IList)Activator.CreateInstance(v.GetType());
					foreach (var x in l) list.Add(CopyValue(x, map));
					return list;
				default: return v;
			}
		}
	}

	public sealed class GameObject : Object
	{
		[NonSerialized] internal readonly List<Component> components = new List<Component>();
		[NonSerialized] internal readonly bool asset;
		private string _tag = "Untagged";

		public GameObject(string name, params Type[] components) : this(name, false, typeof(Transform))
		{
			foreach (var t in components) AddComponent(t);
		}

		internal GameObject(string name, bool asset, Type transformType)
		{
			this.name = name;
			this.asset = asset;
			AddTo(transformType);
			if (!asset) Engine.objects.Add(this);
		}

		/// <summary>
		/// In this stub, any string is taken as a tag; Unity throws when the tag is not defined in
		/// the project.
		/// </summary>
		public string tag { get => _tag; set => _tag = value; }
		public bool activeSelf { get; private set; } = true;
		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		public Transform transform => (Transform)components[0];

		public void SetActive(bool value)
		{
			if (activeSelf == value) return;
			activeSelf = value;
			Engine.Refresh(this);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			if (typeof(Transform).IsAssignableFrom(type)) return SwapTransform(type);
			var c = AddTo(type);
			// As the engine's serializer does, event fields never stay null.
			for (var t = type; t != typeof(Component); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (typeof(UnityEventBase).IsAssignableFrom(f.FieldType) && f.GetValue(c) == null)
						f.SetValue(c, Activator.CreateInstance(f.FieldType, true));
			Engine.Refresh(this, false);
			return c;
		}

		private Component AddTo(Type type)
		{
			var c = (Component)Activator.CreateInstance(type, true);
			c.go = this;
			components.Add(c);
			return c;
		}

		// A RectTransform takes the place of the plain Transform, keeping parent and children.
		private Transform SwapTransform(Type type)
		{
			var old = transform;
			if (old.GetType() == type) return old;
			var t = (Transform)Activator.CreateInstance(type, true);
			t.go = this;
			t.parentT = old.parentT;
			t.children.AddRange(old.children);
			t.localPosition = old.localPosition;
			if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = t;
			foreach (var c in t.children) c.parentT = t;
			components[0] = t;
			return t;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
		public T[] GetComponents<T>() => components.OfType<T>().ToArray();
		public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			var found = new List<T>();
			void Walk(GameObject g)
			{
				if (!includeInactive && !g.activeInHierarchy) return;
				found.AddRange(g.components.OfType<T>());
				foreach (var c in g.transform.children.ToList()) Walk(c.gameObject);
			}
			Walk(this);
			return found.ToArray();
		}

		/// <summary>
		/// Inactive objects are searched here as well; Unity's GetComponentInParent without
		/// includeInactive skips components on inactive objects.
		/// </summary>
		public T GetComponentInParent<T>()
		{
			for (var t = transform; t != null; t = t.parent)
				if (t.gameObject.GetComponent<T>() is T c) return c;
			return default;
		}

		internal override void DestroyNow()
		{
			foreach (var c in transform.children.ToList()) c.gameObject.DestroyNow();
			transform.parentT?.children.Remove(transform);
			transform.parentT = null;
			destroyed = true;
			Engine.Refresh(this, false);
		}

		internal Dictionary<Object, Object> CloneTree()
		{
			var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			var pairs = new List<(Component, Component)>();
			GameObject Copy(GameObject src, Transform parent)
			{
				var dst = new GameObject(src.name, false, src.transform.GetType()) { tag = src.tag, activeSelf = src.activeSelf };
				map[src] = dst;
				foreach (var c in src.components)
				{
					var n = c is Transform ? dst.transform : dst.AddTo(c.GetType());
					map[c] = n;
					pairs.Add((c, n));
				}
				if (parent != null) { dst.transform.parentT = parent; parent.children.Add(dst.transform); }
				foreach (var ch in src.transform.children) Copy(ch.gameObject, dst.transform);
				return dst;
			}
			var root = Copy(this, null);
			root.name = name + "(Clone)";
			foreach (var (s, d) in pairs) CopyFields(s, d, map);
			Engine.Refresh(root);
			return map;
		}
	}

	public class Component : Object
	{
		[NonSerialized] internal GameObject go;

		public GameObject gameObject => go;
		public Transform transform => go.transform;
		public override string name { get => go.name; set => go.name = value; }
		public string tag { get => go.tag; set => go.tag = value; }
		internal override bool Alive => !destroyed && go != null && go.Alive;

		public T GetComponent<T>() => go.GetComponent<T>();
		public T[] GetComponents<T>() => go.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

		/// <summary>
		/// A destroyed component gets neither OnDisable nor OnDestroy in this stub, and a destroyed
		/// GameObject gets no OnDestroy; Unity sends OnDestroy to each destroyed MonoBehaviour,
		/// after OnDisable if it was enabled.
		/// </summary>
		internal override void DestroyNow()
		{
			go.components.Remove(this);
			destroyed = true;
		}
	}

	public class Transform : Component, IEnumerable
	{
		[NonSerialized] internal Transform parentT;
		[NonSerialized] internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		public Transform parent { get => parentT; set => SetParent(value); }
		public int childCount => children.Count;

		/// <summary>
		/// Only local positions are summed up the parent chain. Unlike Unity, parents' rotation and
		/// scale are not applied.
		/// </summary>
		public Vector3 position
		{
			get => (parentT == null ? Vector3.zero : parentT.position) + localPosition;
			set => localPosition = value - (parentT == null ? Vector3.zero : parentT.position);
		}

		public void SetParent(Transform p) => SetParent(p, true);

		public void SetParent(Transform p, bool worldPositionStays)
		{
			var pos = position;
			parentT?.children.Remove(this);
			parentT = p;
			p?.children.Add(this);
			if (worldPositionStays) position = pos;
			Engine.Refresh(gameObject);
		}

		/// <summary>"a/b/c" below this transform, inactive children included.</summary>
		public Transform Find(string path)
		{
			var t = this;
			foreach (var part in path.Split('/'))
				if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
			return t;
		}

		public Transform GetChild(int index) => children[index];
		public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
	}

	public class RectTransform : Transform
	{
		public enum Axis { Horizontal, Vertical }

		public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
		public Vector2 sizeDelta = new Vector2(100, 100);

		/// <summary>
		/// The rect is sizeDelta at the origin, whatever the anchors are. In Unity, its size also
		/// grows with the anchor span in the parent, and x and y sit at minus the pivot times the
		/// size.
		/// </summary>
		public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			if (axis == Axis.Horizontal) sizeDelta.x = size;
			else sizeDelta.y = size;
		}
	}

	public class MonoBehaviour : Component
	{
		[NonSerialized] internal bool awoken, enabledNow, started;

		/// <summary>Runs to the routine's first yield at once; the engine's frames go on with it.</summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			// The routine starts even on an inactive object, and Resume drops it at the next
			// frame; Unity refuses to start a coroutine on an inactive object and logs an error.
			var c = new Coroutine { owner = this, routine = routine };
			if (c.Step()) Engine.coroutines.Add(c);
			return c;
		}
	}

	[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
	/// <summary>
	/// The type is dropped and AddComponent never reads this attribute, so no required component
	/// gets added. Unity adds the required component along with the one that asks for it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }
}
