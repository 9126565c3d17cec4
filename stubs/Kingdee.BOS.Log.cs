// Stand-in for the Kingdee BOS platform's Logger, which can't be had here: timestamped lines on stderr.
using System;

namespace Kingdee.BOS.Log
{
	public static class Logger
	{
		public static void Info(string module, string message)
		{
			Console.Error.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} INFO [{1}] {2}", DateTime.Now, module, message));
		}

		public static void Error(string module, string message, Exception ex)
		{
			Console.Error.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} ERROR [{1}] {2} {3}", DateTime.Now, module, message, ex));
		}
	}
}
