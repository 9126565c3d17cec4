/*
 * Self-hosts FileService with endpoints from App.config, prints the first base address, then
 * blocks forever so the host stays open.
 */
using System;
using System.ServiceModel.Web;
using System.Threading;

namespace Kingdee.BOS.FileServer.Web
{
	public static class Program
	{
		/// <summary>
		/// 按 App.config 的配置承载 FileService，直到进程被结束
		/// </summary>
		public static void Main(string[] args)
		{
			using (WebServiceHost host = new WebServiceHost(typeof(FileService)))
			{
				host.Open();
				Console.WriteLine(string.Format("FileService listening on {0}", host.BaseAddresses[0]));
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
