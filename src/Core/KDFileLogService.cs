/*
 * Writes file-server entries to Logger under module FileServer, prefixing each message with
 * "DbId:<id> ". LogInfoByLogModel rereads the DetailedLog setting on every call.
 */
using System;
using System.Configuration;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FileServer.Core
{
	public static class KDFileLogService
	{
		private const string Module = "FileServer";

		public static void Log(string dbId, string message, Exception ex)
		{
			Logger.Error(Module, string.Format("DbId:{0} {1}", dbId, message), ex);
		}

		public static void LogInfo(string dbId, string message)
		{
			Logger.Info(Module, string.Format("DbId:{0} {1}", dbId, message));
		}

		/// <summary>
		/// 只在 App.config 开启详细日志（DetailedLog）时记录
		/// </summary>
		public static void LogInfoByLogModel(string dbId, string message)
		{
			// Any casing of "true" enables it.
			if (StringUtils.EqualsIgnoreCase(ConfigurationManager.AppSettings["DetailedLog"], "true"))
			{
				LogInfo(dbId, message);
			}
		}
	}
}
