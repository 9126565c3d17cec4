/*
 * Builds paths for converted files under a storage directory, creating the folder first.
 */
using System.IO;
using Kingdee.BOS.FileServer.Core.Object;

namespace Kingdee.BOS.FileServer.Core.Utils
{
	/// <summary>
	/// 转换文件的存放路径，各自的目录不存在时创建
	/// </summary>
	public static class SwfTempDirHelper
	{
		public static string GetTargetPDFFilePath(KDFile file, string serverDir)
		{
			// For example, ID abc under dir gives dir/TempPDF/abc/abc.pdf, and SWF follows the
			// same pattern. Previews share one PreviewFiles folder, named by ID plus .txt or .pdf.
			return GetFilePath(Path.Combine(serverDir, "TempPDF", file.ID), file.ID + ".pdf");
		}

		public static string GetTargetSWFFilePath(KDFile file, string serverDir)
		{
			return GetFilePath(Path.Combine(serverDir, "TempSWF", file.ID), file.ID + ".swf");
		}

		public static string GetTargetPreviewFilePath(KDFile file, string serverDir)
		{
			return GetFilePath(Path.Combine(serverDir, "PreviewFiles"), file.ID + DocumentTypeHelper.GetPreviewFileExtension(file.suffix));
		}

		private static string GetFilePath(string directory, string fileName)
		{
			Directory.CreateDirectory(directory);
			return Path.Combine(directory, fileName);
		}
	}
}
