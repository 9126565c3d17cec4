/*
 * Holds one static table from file suffix to storage folder. Its 21 suffixes fall into six folders
 * named like the DocumentType members other than Other. The default comparer is case-sensitive, so
 * "PDF" finds no entry.
 */
using System.Collections.Generic;

namespace Kingdee.BOS.FileServer.Core
{
	public static class Common
	{
		/// <summary>
		/// 后缀（不带点，小写）对应的存放目录，目录名即其 DocumentType
		/// </summary>
		public static readonly Dictionary<string, string> PathOfSuffixs = new Dictionary<string, string>
		{
			{ "doc", "Word" }, { "docx", "Word" }, { "rtf", "Word" }, { "odt", "Word" }, { "wps", "Word" },
			{ "xls", "Excel" }, { "xlsx", "Excel" }, { "csv", "Excel" }, { "ods", "Excel" }, { "et", "Excel" },
			{ "ppt", "PPT" }, { "pptx", "PPT" }, { "odp", "PPT" }, { "dps", "PPT" },
			{ "pdf", "PDF" },
			{ "txt", "Txt" },
			{ "jpg", "Image" }, { "jpeg", "Image" }, { "png", "Image" }, { "gif", "Image" }, { "bmp", "Image" }
		};
	}
}
