/*
 * Data carriers for a stored file's row and its thumbnail record, filled and persisted by
 * KDFileService.
 */
using System;

namespace Kingdee.BOS.FileServer.Core.Object
{
	public class KDFile
	{
		public string ID { get; set; }

		public string Name { get; set; }

		public string suffix { get; set; }

		public long FileSize { get; set; }

		public string Location { get; set; }

		public string RelativePath { get; set; }

		public bool IsCompleted { get; set; }

		public string dbid { get; set; }

		public int FileServerId { get; set; }

		/// <summary>
		/// Kept as a string although the directory id is an int; Save fills it from the cached
		/// directory id.
		/// </summary>
		public string FileServerDirId { get; set; }

		public string swfDirPath { get; set; }

		public string swflocation { get; set; }

		public int SwfCount { get; set; }

		public string PreviewFilePath { get; set; }

		public string ThumbnailId { get; set; }

		/// <summary>
		/// Like swfDirPath, this is filled from the joined directory's FDIR when read through
		/// KDFileService.
		/// </summary>
		public string ThumbNailPath { get; set; }

		/// <summary>
		/// 0：文件服务器；其他：云存储
		/// </summary>
		public int FileStorage { get; set; }

		public DateTime CreateTime { get; set; }
	}

	public class NailFileInfo
	{
		public string ThumbnailId { get; set; }

		public string ThumbnailLocation { get; set; }

		public int MasterWidth { get; set; }

		public int MasterHeight { get; set; }

		public string ThumbnailSizeArg { get; set; }
	}
}
