using System;
using System.Collections.Generic;
using System.Linq;
using SharpCompress.Archives;
using Illusion.Extensions;

namespace ItemManager
{
	public static class AsmHelper
	{
		public static IEnumerable<Type> GetLoadableTypes(this System.Reflection.Assembly assembly)
		{
			if (assembly == null) throw new ArgumentNullException(nameof(assembly));
			List<Type> list = new List<Type>();
			try
			{
				// Materialized into a list so the types are read once rather than on every
				// enumeration.
				list = assembly.GetTypes().ToList();
			}
			catch (System.Reflection.ReflectionTypeLoadException e)
			{
				list = e.Types.Where(t => t != null).ToList();
			}
			return list;
		}

		public static System.Reflection.Assembly GetAssemblyByName(string name)
			=> AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => assembly.GetName().Name == name);

		public static System.Reflection.Assembly AssemblyResolver(System.Reflection.AssemblyName assemblyName)
		{
			// Remove versioning constraint, as it's what's causing the resolution to fail
			assemblyName.Version = null;
			// Load the first type that fits
			return System.Reflection.Assembly.Load(assemblyName);
		}

		/// <summary>
		/// Read at type initialization; if "Merged" is not loaded yet, both stay null.
		/// </summary>
		public static System.Reflection.Assembly assemblyByName_Merged = GetAssemblyByName("Merged");
		public static Type typeof_IArchiveEntry = assemblyByName_Merged?.GetLoadableTypes().FirstOrDefault(x => x.FullName == "SharpCompress.Archives.IArchiveEntry");
	}
}
