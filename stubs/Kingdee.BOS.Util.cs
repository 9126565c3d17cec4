// Stand-in for the Kingdee BOS platform's Kingdee.BOS.Util helpers, which can't be had here.
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Kingdee.BOS.Util
{
	public static class ObjectUtils
	{
		public static bool IsNullOrEmpty(object value)
		{
			return value == null || value == DBNull.Value || value.ToString().Length == 0;
		}

		public static bool IsNullOrEmptyOrWhiteSpace(object value)
		{
			return IsNullOrEmpty(value) || value.ToString().Trim().Length == 0;
		}

		public static string GetString(object value)
		{
			return IsNullOrEmpty(value) ? string.Empty : value.ToString();
		}

		public static string ToBase64(this byte[] bytes)
		{
			return Convert.ToBase64String(bytes);
		}
	}

	public static class StringUtils
	{
		public static bool EqualsIgnoreCase(string left, string right)
		{
			return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
		}
	}

	public static class TypesContainer
	{
		private static readonly ConcurrentDictionary<string, Type> Types = new ConcurrentDictionary<string, Type>();

		public static Type GetOrRegister(string className)
		{
			return Types.GetOrAdd(className, name => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null));
		}
	}
}
