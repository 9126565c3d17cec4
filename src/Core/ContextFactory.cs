/*
 * Turns a dbId into a Context, accepting only ids that name a connection string in App.config and
 * throwing KDException otherwise. KDFileService calls it before opening every connection.
 */
using System.Configuration;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FileServer.Core
{
	public static class ContextFactory
	{
		/// <summary>
		/// 数据中心的上下文：数据中心即 App.config 中以 dbId 命名的连接串
		/// </summary>
		public static Context GetContext(string dbId)
		{
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(dbId) || ConfigurationManager.ConnectionStrings[dbId] == null)
			{
				throw new KDException("ContextFactory.GetContext", string.Format(ResManager.LoadKDString("文件服务器上不存在数据中心“{0}”的配置。", "0022867000009001", SubSystemType.BOS), dbId));
			}
			return new Context { DBId = dbId };
		}
	}
}
