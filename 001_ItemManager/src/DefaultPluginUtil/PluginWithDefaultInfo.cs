using System.Diagnostics;
using System.Reflection;

namespace DefaultPluginUtil
{
	/// <summary>
	///   A baseline to using the PluginUtils, it gets Name and Version automatically if not overriden - just derive from it.
	/// </summary>
	public abstract class PluginWithDefaultInfo
	{
		public string Name => Assembly.GetExecutingAssembly().GetName().Name;

		public string Version
		{
			get
			{
				string appendix = "";
				// Alpha wins if both flags are set.
				if (IsAlpha) appendix = "-Alpha";
				else if (IsBeta) appendix = "-Beta";
				return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + appendix;
			}
		}

		public virtual bool IsBeta { get; set; } = false;

		public virtual bool IsAlpha { get; set; } = false;
	}
}
