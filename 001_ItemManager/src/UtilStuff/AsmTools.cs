using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UtilStuff
{
	public static class AsmTools
	{
		/// <summary>
		/// https://stackoverflow.com/a/7889272/11507874
		/// </summary>
		public static IEnumerable<System.Type> GetLoadableTypes(this Assembly assembly, bool throwOnError = false)
		{
			// Returns null on a null assembly unless throwOnError is set, so callers must check
			// the result.
			if (assembly == null)
			{
				if (throwOnError)
				{
					throw new ArgumentNullException(nameof(assembly));
				}
				return null;
			}
			
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				// Keeps the types that did load and drops the null slots for the ones that failed.
				return e.Types.Where(t => t != null);
			}
		}

		/// <summary>
		/// https://stackoverflow.com/a/2384016/11507874
		/// </summary>
		public static Assembly GetAssemblyByName(string name)
		{
			// Compares only the simple name, so the first loaded assembly with that name wins
			// whatever its version.
			return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name);
		}

		public static System.Type GetTypeByName(string typeName, string asmName = null)
		{
			if (string.IsNullOrEmpty(typeName))
			{
				throw new ArgumentException("Null or empty type name provided!", nameof(typeName));
			}
			IEnumerable<System.Type> typesOfAsm;

			// First check if the type is in the current loaded assembly and if it is, return it. This is much faster than trying to search the list of all assemblies +getTypes
			if (string.IsNullOrEmpty(asmName))
			{
				// Only tried when no assembly name is given, since Type.GetType ignores the
				// assembly filter.
				var type = System.Type.GetType(typeName, false);
				if (type != null)
				{
					return type;
				}
			}

			// It's not in the loaded assembly so we have to go through all assemblies to find it
			typesOfAsm = string.IsNullOrEmpty(asmName)
				? AppDomain.CurrentDomain.GetAssemblies().SelectMany(x => x.GetLoadableTypes())
				: GetAssemblyByName(asmName).GetLoadableTypes() ?? Enumerable.Empty<System.Type>();
			
			// Full-name matches take priority; a short-name match may return any type sharing that
			// name.
			return
				// First try fast check if T.FullName is strictly equal to typeName
				typesOfAsm.FirstOrDefault(t => t.FullName == typeName)
				
				// Else, try the slow check if T.Name is strictly equal to typeName
				?? typesOfAsm.FirstOrDefault(t => t.Name == typeName);
		}

		/// <summary>
		/// Hook into the AssemblyResolve event and try to resolve missing assemblies by looking into the current application domain
		/// </summary>
		public static Assembly AssemblyResolver(AssemblyName assemblyName)
		{
			// Remove versioning constraint, as it's what's causing the resolution to fail
			assemblyName.Version = null;
			// Load the first type that fits
			return Assembly.Load(assemblyName);
		}

		public static bool GetHarmonyVersionState()
		{
			try
			{
				// Relative path, so it depends on the process working directory being the game
				// folder.
				string fullPath = "Plugins\\0harmony.dll";
				FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(fullPath);

				Version harmonyVersion = new Version(myFileVersionInfo.FileVersion);
				Version checkVersion = new Version("1.2.0.1");

				string version = $"Harmony plugin version: {harmonyVersion}";

				if (harmonyVersion == checkVersion)
				{
					Util.Log(version);
					return true;
				}
				if (harmonyVersion > checkVersion)
				{
					Util.LogWarning(version + " - this version is not compatible with this plugin! The expected version is: '1.2.0.1'");
				}
				else
				{
					Util.LogWarning(version + " - this version is lower than '1.2.0.1', patching may not work correctly!");
				}
			}
			catch (FileNotFoundException)
			{
				Util.LogWarning("Failed to find the `0harmony.dll` file, patching will not work!");
			}
			catch (Exception e)
			{
				Util.Log("Failed to detect the harmony plugin!", e);
			}
			return false;
		}
	}
}
