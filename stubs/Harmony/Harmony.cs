// Stand-in for Harmony 1.x (namespace Harmony), which is not served: the members the plug-ins call,
// handing on to the served Lib.Harmony 2, which does the patching.
using System.Reflection;

namespace Harmony
{
	public class HarmonyInstance
	{
		private readonly HarmonyLib.Harmony harmony;

		private HarmonyInstance(string id) { harmony = new HarmonyLib.Harmony(id); }

		public static HarmonyInstance Create(string id) => new HarmonyInstance(id);

		public void Patch(MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null)
			=> harmony.Patch(original, prefix?.method, postfix?.method);
	}

	public class HarmonyMethod
	{
		internal readonly HarmonyLib.HarmonyMethod method;

		public HarmonyMethod(MethodInfo method) { this.method = new HarmonyLib.HarmonyMethod(method); }
	}
}
