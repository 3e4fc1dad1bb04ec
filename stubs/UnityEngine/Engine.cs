// Stand-in for the Unity engine's player loop, input, logging and maths types: one call to
// Engine.Frame runs one frame (Awake/OnEnable on activation, Start, Update, coroutines, deferred
// destroys). Not the engine; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>The frame driver the host program and the tests call; not part of the engine's API.</summary>
	public static class Engine
	{
		/// <summary>Game time that one frame adds (WaitForSeconds counts it).</summary>
		public const float FrameTime = 0.05f;
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal static readonly List<Object> destroyQueue = new List<Object>();
		internal static int frame;
		internal static float time;
		internal static bool inFrame;
		private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

		/// <summary>The scene's root objects (loaded assets are not in the scene).</summary>
		public static IEnumerable<GameObject> Roots => objects.Where(o => o && o.transform.parent == null).ToList();

		/// <summary>Runs one frame with these keys down (and held) during it; update runs after the behaviours' Update.</summary>
		public static void Frame(Action update = null, params KeyCode[] keys)
		{
			frame++;
			time += FrameTime;
			inFrame = true;
			Input.keys.UnionWith(keys);
			var live = objects.Where(o => o && o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
			foreach (var b in live.Where(b => !b.started && b.enabledNow)) { b.started = true; Call(b, "Start"); }
			foreach (var b in live.Where(b => b && b.enabledNow)) Call(b, "Update");
			update?.Invoke();
			Resume(c => c.wait == 0 ? c.frame < frame : c.wait == 2 && time + 1e-4f >= c.until);
			Resume(c => c.wait == 1 && c.frame <= frame);
			foreach (var o in destroyQueue.ToList()) if (o) o.DestroyNow();
			destroyQueue.Clear();
			objects.RemoveAll(o => o.destroyed);
			Input.keys.Clear();
			inFrame = false;
		}

		private static void Resume(Func<Coroutine, bool> due)
		{
			foreach (var c in coroutines.ToList())
				if (!c.owner || !c.owner.enabledNow || (due(c) && !c.Step())) coroutines.Remove(c);
		}

		// Awake and OnEnable when a behaviour comes into the active scene, OnDisable when it leaves.
		internal static void Refresh(GameObject root, bool children = true)
		{
			foreach (var b in root.components.OfType<MonoBehaviour>().ToList())
			{
				bool on = !root.asset && root.Alive && root.activeInHierarchy;
				if (on == b.enabledNow) continue;
				b.enabledNow = on;
				if (!on) { Call(b, "OnDisable"); continue; }
				if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
				Call(b, "OnEnable");
			}
			if (children) foreach (var t in root.transform.children.ToList()) Refresh(t.gameObject);
		}

		internal static void Call(MonoBehaviour b, string name)
		{
			if (!methods.TryGetValue((b.GetType(), name), out var m))
			{
				for (var t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
					m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				methods[(b.GetType(), name)] = m;
			}
			// An exception from a message is written as a warning and the frame goes on; Unity
			// logs it as an exception, which is an error, and also goes on.
			try { m?.Invoke(b, null); }
			catch (TargetInvocationException e) { Debug.LogWarning($"{b.GetType().Name}.{name}: {e.InnerException}"); }
		}
	}

	public sealed class Coroutine
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal int wait, frame; // wait: 0 a frame, 1 the end of a frame, 2 game time
		internal float until;

		internal bool Step()
		{
			try
			{
				if (!routine.MoveNext()) return false;
			}
			catch (Exception e)
			{
				Debug.LogWarning($"Coroutine of {owner.GetType().Name}: {e}");
				return false;
			}
			var y = routine.Current;
			wait = y is WaitForEndOfFrame ? 1 : y is WaitForSeconds ? 2 : 0;
			frame = wait == 1 && !Engine.inFrame ? Engine.frame + 1 : Engine.frame;
			until = Engine.time + (y as WaitForSeconds)?.seconds ?? 0;
			return true;
		}
	}

	public class YieldInstruction { }
	public sealed class WaitForEndOfFrame : YieldInstruction { }
	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public static class Input
	{
		internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
		public static bool GetKey(KeyCode key) => keys.Contains(key);
		/// <summary>
		/// GetKeyDown answers exactly as GetKey here, true for every key passed to the current
		/// Engine.Frame call; in Unity, GetKeyDown is true only in the frame the key went down,
		/// while GetKey stays true as long as it is held.
		/// </summary>
		public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
	}

	public enum KeyCode
	{
		None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
		UpArrow, DownArrow, LeftArrow, RightArrow, Minus, Equals, Comma, Period, Slash, Semicolon, Quote, BackQuote,
		Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
		LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, AltGr, LeftCommand, RightCommand
	}

	public static class Debug
	{
		public static void Log(object message) => Console.WriteLine(message);
		public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
	}

	public static class Mathf
	{
		public static float Floor(float f) => (float)Math.Floor(f);
		public static float Clamp(float v, float min, float max) => Math.Min(Math.Max(v, min), max);
		public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0, length);
	}

	public static class Random
	{
		private static readonly System.Random random = new System.Random();
		public static int Range(int min, int max) => random.Next(min, max);
	}

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 operator /(Vector2 v, float d) => new Vector2(v.x / d, v.y / d);
		public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
		public override string ToString() => $"({x}, {y})";
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 zero => new Vector3(0, 0, 0);
		public static Vector3 one => new Vector3(1, 1, 1);
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public override string ToString() => $"({x}, {y}, {z})";
	}

	public struct Quaternion
	{
		public float x, y, z, w;
		public static Quaternion identity => new Quaternion { w = 1 };
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static Color white => new Color(1, 1, 1, 1);
		public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}
}
