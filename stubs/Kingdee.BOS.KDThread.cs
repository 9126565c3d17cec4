// Stand-in for the Kingdee BOS platform's MainWorker, which can't be had here: runs the task on the thread pool.
using System;
using System.Threading;

namespace Kingdee.BOS.KDThread
{
	public class AsynResult
	{
		public bool Success { get; set; }

		public Exception Exception { get; set; }
	}

	public static class MainWorker
	{
		public static void QuequeTask(Context ctx, Action action, Action<AsynResult> callback)
		{
			ThreadPool.QueueUserWorkItem(state =>
			{
				AsynResult result = new AsynResult { Success = true };
				try
				{
					action();
				}
				catch (Exception ex)
				{
					result.Success = false;
					result.Exception = ex;
				}
				callback(result);
			});
		}
	}
}
