/*
 * Returns the class name stored in the CloudStoragePlugin app setting.
 */
using System.Configuration;

namespace Kingdee.BOS.FileServer.App.Core
{
	public static class CloudStorageService
	{
		/// <summary>
		/// App.config 中配置的云存储插件类名（CloudStoragePlugin）
		/// </summary>
		public static string GetCloudStoragePluginClassName(string dbId)
		{
			return ConfigurationManager.AppSettings["CloudStoragePlugin"];
		}
	}
}
