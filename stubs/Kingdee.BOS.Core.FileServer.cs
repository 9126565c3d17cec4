// Stand-in for the Kingdee BOS platform's cloud storage plugins, which can't be had here. The connector's
// bucket is a folder on this machine, named by "Bucket" in the first item of the config.
using System;
using System.Collections.Generic;
using System.IO;
using Kingdee.BOS.JSON;

namespace Kingdee.BOS.Core.FileServer
{
	public abstract class AbstractCloudStorageServicePlugin
	{
		public abstract bool TestConnect(JSONArray config);
	}

	public class LocalFolderCloudStorageServicePlugin : AbstractCloudStorageServicePlugin
	{
		public override bool TestConnect(JSONArray config)
		{
			IDictionary<string, object> item = config.Count > 0 ? config[0] as IDictionary<string, object> : null;
			return item != null && item.ContainsKey("Bucket") && Directory.Exists(Convert.ToString(item["Bucket"]));
		}
	}
}
