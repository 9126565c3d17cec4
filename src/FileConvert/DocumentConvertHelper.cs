/*
 * Classifies files by suffix and converts documents to PDF, then SWF, by running external tools as
 * child processes. GetDocumentType picks a DocumentType, GetDocumentConverter picks its
 * IPDFConverter, and PDF2Swf runs the configured tool on the resulting PDF. Each conversion blocks
 * the calling thread until the child process exits.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.FileServer.Core.Object.Enum;

namespace Kingdee.BOS.FileConvert.Core
{
	public static class DocumentConvertHelper
	{
		public static DocumentType GetDocumentType(string suffix)
		{
			string folder;
			// The leading dot is dropped and the suffix lowercased, so ".DOCX" looks up "docx".
			// The mapped value must be a DocumentType member name, or Enum.Parse throws.
			if (!string.IsNullOrEmpty(suffix) && Common.PathOfSuffixs.TryGetValue(suffix.TrimStart('.').ToLower(), out folder))
			{
				return (DocumentType)Enum.Parse(typeof(DocumentType), folder);
			}
			return DocumentType.Other;
		}

		public static IPDFConverter GetDocumentConverter(DocumentType documentType)
		{
			switch (documentType)
			{
				case DocumentType.Word:
				case DocumentType.Excel:
				case DocumentType.PPT:
				case DocumentType.Txt:
					return new LibreOfficeConverter();
				case DocumentType.PDF:
					return new CopyConverter();
				// Image and Other get null, so callers must check before converting.
				default:
					return null;
			}
		}

		/// <summary>
		/// 文本文件的预览文件即其本身
		/// </summary>
		public static IPDFConverter GetDocumentConverterForTxt(DocumentType documentType)
		{
			return documentType == DocumentType.Txt ? new CopyConverter() : GetDocumentConverter(documentType);
		}

		public static bool NeedConvertToNail(DocumentType documentType)
		{
			return documentType == DocumentType.Image;
		}

		/// <summary>
		/// PDF 转 SWF 的工具（App.config 的 SwfTool，相对路径从程序目录算起）
		/// </summary>
		public static string GetSwfToolByStuffix(DocumentType documentType)
		{
			return ConfigurationManager.AppSettings["SwfTool"];
		}

		public static bool PDF2Swf(string swfTool, string pdfFilePath, string swfFilePath, string baseDirectory)
		{
			// Success is judged only by whether the SWF exists afterwards, not by the exit code.
			// An absolute swfTool path overrides baseDirectory in Path.Combine.
			RunProcess(Path.Combine(baseDirectory, swfTool), string.Format("\"{0}\" -o \"{1}\"", pdfFilePath, swfFilePath));
			return File.Exists(swfFilePath);
		}

		internal static void RunProcess(string fileName, string arguments)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true };
			using (Process process = Process.Start(startInfo))
			{
				process.WaitForExit();
			}
		}
	}

	/// <summary>
	/// 用 LibreOffice（soffice --headless）把 Office 文档和文本转为 PDF，每次转换用自己的配置目录
	/// </summary>
	public class LibreOfficeConverter : IPDFConverter
	{
		public bool Convert(string source, string target)
		{
			source = source.Replace('\\', Path.DirectorySeparatorChar);
			string outDir = Path.GetDirectoryName(target);
			// A new profile directory per call keeps concurrent soffice runs from sharing one user
			// profile. It must be passed as a file URI, hence AbsoluteUri.
			string profileDir = Path.Combine(Path.GetTempPath(), "soffice_" + Guid.NewGuid().ToString("N"));
			try
			{
				DocumentConvertHelper.RunProcess("soffice", string.Format("--headless \"-env:UserInstallation={0}\" --convert-to pdf --outdir \"{1}\" \"{2}\"", new Uri(profileDir).AbsoluteUri, outDir, source));
				// soffice names its output after the source, so a.docx becomes outDir/a.pdf. That
				// file is moved to target when the names differ.
				string output = Path.Combine(outDir, Path.GetFileNameWithoutExtension(source) + ".pdf");
				if (output != target && File.Exists(output))
				{
					File.Copy(output, target, true);
					File.Delete(output);
				}
				return File.Exists(target);
			}
			finally
			{
				if (Directory.Exists(profileDir))
				{
					Directory.Delete(profileDir, true);
				}
			}
		}
	}

	public class CopyConverter : IPDFConverter
	{
		public bool Convert(string source, string target)
		{
			File.Copy(source, target, true);
			return true;
		}
	}
}
