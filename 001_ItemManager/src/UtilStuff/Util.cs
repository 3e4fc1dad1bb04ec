using System;
using System.Collections.Generic;
using System.Reflection;
using Logger = UnityEngine.Debug;
using Console = System.Console;

namespace UtilStuff
{
	public static class Util
	{
		private static readonly string _executingAsmName = Assembly.GetExecutingAssembly().GetName().Name;

		/// <summary>
		/// Logs the current stack trace
		/// </summary>
		public static void LogTrace() => Log(Environment.StackTrace);
		/// <summary>
		/// Logger.LogWarning wrapper
		/// </summary>
		/// <param name="text"></param>
		/// <param name="e"></param>
		/// <param name="console"></param>
		public static void LogWarning(string text, Exception e = null, bool console = false)
		{
			Log(text, e, console, true);
		}

		/// <summary>
		/// DeclaredOnly excludes inherited members from the dump.
		/// </summary>
		const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>
		/// Logs to the Unity log and to the console if enabled
		/// </summary>
		/// <param name="text">The main text/message you're logging</param>
		/// <param name="e">Optional - Exception, will show more details if passed through (however will become considered as warning).</param>
		/// <param name="console">Optional - Determines whether or not to log to the console window - default is false.</param>
		/// <param name="warning">Optional - If you just want to set it to logging at warning level and has no exception - default is false.</param>
		public static void Log(string text, Exception e = null, bool console = false, bool warning = false)
		{
			// If it's a warning, or it's an exception (and shouldn't be logging a warning)
			if (e != null || warning)
			{
				// Any exception forces warning level, and its details are appended to the text.
				Logger.LogWarning($"[{_executingAsmName}] {text}{GetErrorInfo(e)}");
			}
			else
			{
				Logger.Log($"[{_executingAsmName}] {text}");
			}
			if (console)
			{
				// Console version
				Console.WriteLine($"[{_executingAsmName}] {text}{GetErrorInfo(e)}");
			}
		}

		// Some weird magic for pretty logs
		private static string GetErrorInfo(Exception e, string indent = "")
		{
			// Recurses through inner exceptions, adding one tab of indent per level by replacing
			// every line break.
			return e != null
				? ("\r\nFor more info, here's an error message:\r\n"
					+ "----------------------------------------------"
					+ $"\r\nType:\r\n {e.GetType()}"
					+ $"\r\nData:\r\n {e.Data.GetData()}"
					+ $"\r\nInnerException:\r\n {e.InnerException.GetExceptionDetails(indent + "\t")}"
					+ $"\r\nMessage:\r\n {e.Message}"
					+ $"\r\nSource:\r\n {e.Source}"
					+ $"\r\nStackTrace:\r\n {e.StackTrace}"
					+ $"\r\nTargetSite:\r\n {e.TargetSite?.DeclaringType.FullName} -> {e.TargetSite}"
					+ "\r\n----------------------------------------------\r\n").Replace("\r\n", "\r\n" + indent)
				: "";
		}

		public static string GetData(this System.Collections.IDictionary data)
		{
			string str = "";
			if (data == null || data.Count == 0)
				return "N/A";
			foreach (System.Collections.DictionaryEntry entry in data)
				str += $" Key: '{entry.Key,-20}'      Value: {entry.Value}\r\n";
			// Drops the last line break.
			return str.Substring(0, str.Length - 2);
		}

		private static string GetExceptionDetails(this Exception e, string indent)
		{
			return e != null ? GetErrorInfo(e, indent) : "N/A";
		}

		public static void PrintPropertyAndFieldValues<T>(this T obj)
		{
			// Logs before throwing so the failure is visible even if the caller swallows it.
			if (obj == null)
			{
				var exception = new ArgumentNullException(nameof(obj));
				Log("Error when checking properties and values for object!", exception);
				throw exception;
			}
			Type t = obj.GetType();

			System.Reflection.PropertyInfo[] props = t.GetProperties(flags);
			string str = $"\r\nProperties for [{t.Name}]: {props.Length}\r\n";
			foreach (System.Reflection.PropertyInfo prop in props)
			{
				try
				{
					str += "\t"
						+ prop.Name + " (" + prop.PropertyType.Name + "): "
						+ (prop.GetIndexParameters().Length == 0
							? $"{prop.GetValue(obj, null) ?? "[null value]"}"
							: $"<Indexed ({prop.GetIndexParameters().Length} items)>")
					+ "\r\n";
				}
				catch (Exception e)
				{
					str += "\t"
						+ prop.Name + " (" + prop.PropertyType.Name + "): "
						+ "Failed! " + e.Message
					+ "\r\n";
					Log("\t" + prop.Name + ": Failed!\r\n", e);

				}
			}

			System.Reflection.FieldInfo[] fields = t.GetFields(flags);
			str += $"\r\nFields for [{t.Name}]: {fields.Length}\r\n";
			foreach (System.Reflection.FieldInfo field in fields)
			{
				str += "\t" + field.Name + " (" + field.FieldType.Name + "): ";
				try
				{
					str += $"{field.GetValue(obj) ?? "[null value]"}\r\n";
				}
				catch (Exception e)
				{
					str += "[failed: " + e.Message + "]\r\n";
				}
			}
			var n = (obj as UnityEngine.Object)?.name ?? "[no UnityEngine.Object name]";
			Log("Fields and Properties for " + n + " (type name: " + t.Name + "):\r\n" + str);
		}
	}
}
