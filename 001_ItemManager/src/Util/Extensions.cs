/*
 * Small extension helpers: null-or-empty checks for lists, an in-place bool toggle, percentage
 * conversion, and string-to-float parsing truncated to a fixed count of decimals. It also declares
 * the three caller-info attributes.
 */
using System;
using Util;

// ReSharper disable once CheckNamespace
namespace Util
{
	public static class Extensions
	{
		//https://stackoverflow.com/a/1925634
		public static bool NullOrEmpty<T>(this System.Collections.Generic.IList<T> self)
		{
			return (self == null) || (self.Count == 0);
		}

		public static bool NotNullOrEmpty<T>(this System.Collections.Generic.IList<T> self)
		{
			return (self != null) && (self.Count > 0);
		}

		public static void Switch(this ref bool boolean)
		{
			boolean = !boolean;
		}

		/// <summary>
		/// Floors after scaling, so 0.456f becomes 45, not 46.
		/// </summary>
		public static float ToPercentage(this float value) => UnityEngine.Mathf.Floor(value * 100f);
		public static float FromPercentage(this float value) => value / 100f;

		//https://stackoverflow.com/a/31828709/
		public static float GetFloat(this string s, int decimals = 3) => Truncate(float.Parse(s), decimals);
		/// <summary>
		/// Wraps the angle into the 0 to 360 range before truncating: "370.129" gives 10.12 and
		/// "-30" gives 330.
		/// </summary>
		public static float GetAngle(this string s) => Truncate(UnityEngine.Mathf.Repeat(float.Parse(s), 360), 2);

		public static float Truncate(this float value, int digits)
		{
			double mult = System.Math.Pow(10.0, digits);
			// Cuts toward zero instead of rounding: 1.239 with 2 digits gives 1.23, and -1.239
			// gives -1.23.
			double result = System.Math.Truncate(mult * value) / mult;
			return (float) result;
		}
	}
}

// ReSharper disable once CheckNamespace
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
	public class CallerMemberNameAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
	public class CallerFilePathAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
	public class CallerLineNumberAttribute : Attribute { }
}
