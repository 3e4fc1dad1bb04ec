// Stand-in for the Unity engine's events (UnityEngine.Events): listeners added in code and
// persistent listeners that a bundle sets. Not the engine; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	public abstract class UnityEventBase
	{
		internal class PersistentCall
		{
			public Object target, argument;
			public string method;
		}

		[SerializeField] internal List<PersistentCall> calls = new List<PersistentCall>();

		internal UnityEventBase Clone(Dictionary<Object, Object> map)
		{
			var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
			copy.calls = calls.Select(c => new PersistentCall
			{
				target = (Object)Object.CopyValue(c.target, map),
				argument = (Object)Object.CopyValue(c.argument, map),
				method = c.method
			}).ToList();
			return copy;
		}

		// A persistent call gets its own object argument, else the event's value where the method takes it.
		protected void InvokePersistent(object value, Type valueType)
		{
			foreach (var c in calls.ToList())
			{
				if (!c.target) continue;
				var all = c.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == c.method).ToList();
				var one = all.FirstOrDefault(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsAssignableFrom(c.argument ? c.argument.GetType() : valueType));
				// Because this call goes through MethodInfo.Invoke, an exception from a persistent
				// target reaches the caller wrapped in TargetInvocationException; Unity lets the
				// original exception out.
				if (c.argument && one != null) one.Invoke(c.target, new object[] { c.argument });
				else if (valueType != null && one != null) one.Invoke(c.target, new[] { value });
				else all.FirstOrDefault(m => m.GetParameters().Length == 0)?.Invoke(c.target, null);
			}
		}
	}

	public class UnityEvent : UnityEventBase
	{
		[NonSerialized] private readonly List<UnityAction> listeners = new List<UnityAction>();

		public void AddListener(UnityAction call) => listeners.Add(call);
		public void RemoveAllListeners() => listeners.Clear();

		public void Invoke()
		{
			InvokePersistent(null, null);
			foreach (var l in listeners.ToList()) l();
		}
	}

	public class UnityEvent<T0> : UnityEventBase
	{
		[NonSerialized] private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call) => listeners.Add(call);
		public void RemoveAllListeners() => listeners.Clear();

		public void Invoke(T0 arg0)
		{
			InvokePersistent(arg0, typeof(T0));
			foreach (var l in listeners.ToList()) l(arg0);
		}
	}
}
