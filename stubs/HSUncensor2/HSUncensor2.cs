// Stand-in for the HSUncensor2 plug-in, which cannot be had here: its own assembly (the item
// manager looks for it by name) whose CharacterOverride.Install runs once the studio level loads.
// It changes nothing of the characters; see README.
using System.Runtime.CompilerServices;
using IllusionPlugin;
using UnityEngine;

namespace HSUncensor2
{
	public static class CharacterOverride
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Install() => Debug.Log("[HSUncensor2] character overrides installed");
	}

	public class HSUncensor2Plugin : IPlugin
	{
		private bool installed;
		public string Name => "HSUncensor2";
		public string Version => "stand-in";
		public void OnApplicationStart() { }
		public void OnApplicationQuit() { }

		public void OnLevelWasLoaded(int level)
		{
			if (installed) return;
			installed = true;
			CharacterOverride.Install();
		}

		public void OnLevelWasInitialized(int level) { }
		public void OnUpdate() { }
		public void OnFixedUpdate() { }
	}
}
