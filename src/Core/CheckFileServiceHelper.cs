/*
 * Checks that a data center's in-use storage directory can be created and written to, and that a
 * supplied business-site version matches this assembly's version. Any failure is reported in
 * Message with Success left false.
 */
using System;
using System.IO;
using System.Reflection;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FileServer.Core
{
	public class CheckFileServiceHelper
	{
		/// <summary>
		/// 检查数据中心的默认存储目录可写，且业务站点版本（有传入时）与文件服务器版本一致
		/// </summary>
		public CheckFileServiceResult CheckFileService(string dbId, string productversion)
		{
			CheckFileServiceResult result = new CheckFileServiceResult { Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(), Message = string.Empty };
			try
			{
				string serverDir = KDFileService.GetFileServerDirInfo(dbId);
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(serverDir))
				{
					result.Message = ResManager.LoadKDString("请把文件服务器地址设置为默认状态", "0022867000004471", SubSystemType.BOS);
					return result;
				}
				Directory.CreateDirectory(serverDir);
				// A random .tmp name cannot clash with stored files. Writing and then deleting it
				// proves both rights, and any IO error falls to the catch below.
				string probePath = Path.Combine(serverDir, Guid.NewGuid().ToString("N") + ".tmp");
				File.WriteAllText(probePath, dbId);
				File.Delete(probePath);
				// A blank productversion skips the comparison.
				if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(productversion) && productversion != result.Version)
				{
					result.Message = string.Format(ResManager.LoadKDString("文件服务器版本{0}与业务站点版本{1}不一致。", "0022867000009002", SubSystemType.BOS), result.Version, productversion);
					return result;
				}
				result.Success = true;
			}
			catch (Exception ex)
			{
				result.Message = string.Format(ResManager.LoadKDString("文件服务器存储目录检查失败：{0}", "0022867000009003", SubSystemType.BOS), ex.Message);
			}
			return result;
		}
	}
}
