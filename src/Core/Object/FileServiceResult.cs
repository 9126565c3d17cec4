/*
 * Defines the JSON result shapes: a Success and Message base, plus upload, download, delete,
 * version-check and mapping-progress variants. QueryMapInfoResult is shared between a writer
 * adding log messages and readers taking snapshots.
 */
using System.Collections.Generic;

namespace Kingdee.BOS.FileServer.Core.Object
{
	public class FileServiceResult
	{
		public bool Success { get; set; }

		public string Message { get; set; }
	}

	public class FileUploadResult : FileServiceResult
	{
		public string FileId { get; set; }

		public string Url { get; set; }

		public long FileSize { get; set; }

		public string FileName { get; set; }
	}

	public class FileDownloadResult : FileUploadResult
	{
		public bool IsLast { get; set; }

		public long StartIndex { get; set; }

		public string FilePart { get; set; }
	}

	public class FileUploadOnlyResult : FileServiceResult
	{
		public string FileId { get; set; }

		public string FileServerDirId { get; set; }

		public string Location { get; set; }

		public string RelativePath { get; set; }
	}

	public class DeleteResult : FileServiceResult
	{
	}

	public class CheckFileServiceResult : FileServiceResult
	{
		public string Version { get; set; }
	}

	public class QueryMapInfoResult : FileServiceResult
	{
		private List<string> _logMessages = new List<string>();

		/// <summary>
		/// Progress results start out successful, so Success must be cleared explicitly on failure.
		/// </summary>
		public QueryMapInfoResult()
		{
			Success = true;
		}

		public int Total { get; set; }

		public int Current { get; set; }

		public int SuccessCount { get; set; }

		public int ErrorCount { get; set; }

		public bool IsFinished { get; set; }

		public List<string> LogMessages { get; set; }

		public void AddLogMessage(string text)
		{
			lock (_logMessages)
			{
				_logMessages.Add(text);
			}
		}

		/// <summary>
		/// Copies the counters into a new object and hands over the accumulated messages, replacing
		/// them with an empty list, so each message appears in exactly one snapshot.
		/// </summary>
		public QueryMapInfoResult GetQueryResult()
		{
			lock (_logMessages)
			{
				QueryMapInfoResult result = new QueryMapInfoResult { Success = Success, Message = Message, Total = Total, Current = Current, SuccessCount = SuccessCount, ErrorCount = ErrorCount, IsFinished = IsFinished, LogMessages = _logMessages };
				_logMessages = new List<string>();
				return result;
			}
		}
	}
}
