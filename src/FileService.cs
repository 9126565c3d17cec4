/*
 * Serves a WCF web endpoint that stores files on the file server's disk and hands them back.
 * Uploads arrive in chunks that are appended to one file; its record stays in a static in-memory
 * map until the last chunk, and is then queued for background conversion to a preview (SWF or
 * preview file) and a thumbnail. Downloads are served as 4 MB Base64 parts of the original, the
 * thumbnail, the SWF or the preview file, with the record cached per file id until the last part.
 * Deletes remove the record, the stored file, the preview outputs and the thumbnail. A
 * per-database mapping job copies files from an uploaded online-storage folder into this server's
 * layout, reports progress through static state, and can be aborted between files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using Kingdee.BOS.Core.FileServer;
using Kingdee.BOS.FileConvert.Core;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.FileServer.Core.Object.Enum;
using Kingdee.BOS.FileServer.Core.Utils;
using Kingdee.BOS.JSON;
using Kingdee.BOS.KDThread;
using Kingdee.BOS.Log;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FileServer.Web
{
	/// <summary>
	/// PerCall creates a new instance for every request and Multiple lets requests run at the same
	/// time, so nothing lives in instance fields; all state shared between calls is static and must
	/// tolerate concurrent access.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	public class FileService : IFileServiceJSON
	{
		/// <summary>
		/// Upload records in progress, keyed case-insensitively by file id; an entry is added when
		/// the first chunk creates the file and removed when a chunk with last set arrives, so
		/// later chunks find the record here before falling back to a database lookup.
		/// </summary>
		private static ConcurrentDictionary<string, KDFile> _dctKdFiles = new ConcurrentDictionary<string, KDFile>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// Cache of cloud storage plugins; in this class it is only emptied, by
		/// ClearCloudStorageCache.
		/// </summary>
		private static ConcurrentDictionary<string, AbstractCloudStorageServicePlugin> _dctCloudService = new ConcurrentDictionary<string, AbstractCloudStorageServicePlugin>();

		/// <summary>
		/// Records being downloaded in parts, keyed by file id, so follow-up part requests skip the
		/// database; an entry leaves when the last part is served or the file is found missing.
		/// </summary>
		private static ConcurrentDictionary<string, KDFile> _dctDownLoadKdFiles = new ConcurrentDictionary<string, KDFile>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// Mapping progress per database id, written by the background mapping job and its
		/// completion callback and read by QueryMappingProgress, which swaps in a fresh object once
		/// a finished run has been read.
		/// </summary>
		private static readonly ConcurrentDictionary<string, QueryMapInfoResult> QueryMapInfos = new ConcurrentDictionary<string, QueryMapInfoResult>();

		/// <summary>
		/// Online storage config ids per database id, loaded on the first mapping run that finds
		/// the list empty and reused afterwards.
		/// </summary>
		private static readonly ConcurrentDictionary<string, List<int>> AwsConfigIdDic = new ConcurrentDictionary<string, List<int>>();

		/// <summary>
		/// Database ids with a mapping run in progress; the check and add happen under LockObject
		/// so one database cannot start two runs.
		/// </summary>
		private static readonly List<string> MappingList = new List<string>();

		/// <summary>
		/// Database ids whose running mapping job should stop; the job checks it after each file
		/// and the completion callback clears it.
		/// </summary>
		private static readonly List<string> AbortMappingList = new List<string>();

		/// <summary>
		/// Guards the check-then-add on MappingList and AbortMappingList.
		/// </summary>
		private static readonly object LockObject = new object();
		/// <summary>
		/// Guards reading and resetting QueryMapInfos against the completion callback marking a run
		/// finished.
		/// </summary>
		private static readonly object LockQueryObject = new object();

		/// <summary>
		/// 读缓冲区大小
		/// </summary>
		private const int LENGTH = 4096;

		/// <summary>
		/// Folder under the server directory that holds preview files, and the prefix of the
		/// relative paths GetPdfRelativePath returns.
		/// </summary>
		private const string PreviewFilesPath = "PreviewFiles";

		/// <summary>
		/// Any exception is logged and turned into a failed result carrying the exception text, so
		/// exceptions do not escape to the caller.
		/// </summary>
		public FileUploadResult Upload2(string filename, string fileId, string dbId, bool last, Stream stream, string fileserverId)
		{
			try
			{
				return CreateUploadFile(filename, fileId, dbId, last, stream, fileserverId, false, "100*100", 0);
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "upload file error.", ex);
				return new FileUploadResult { FileId = fileId, Success = false, Message = ex.ToString() };
			}
		}

		/// <summary>
		/// Resolves the database's default file server id first; when none is set it returns a
		/// failed result with a localized message instead of uploading.
		/// </summary>
		public FileUploadResult Upload(string filename, string fileId, string dbId, bool last, Stream stream)
		{
			string fileserverId = KDFileService.GetUsedFileServerID(dbId);
			if (string.IsNullOrWhiteSpace(fileserverId))
			{
				return new FileUploadResult { FileId = fileId, Success = false, Message = ResManager.LoadKDString("请把文件服务器地址设置为默认状态", "0022867000004471", SubSystemType.BOS) };
			}
			return Upload2(filename, fileId, dbId, last, stream, fileserverId);
		}

		/// <summary>
		/// Same path as Upload2: a normal stored file with conversion type 0 (SWF) and a 100*100
		/// thumbnail size.
		/// </summary>
		public FileUploadResult Upload2Attachment2(string filename, string fileId, string dbId, bool last, Stream stream, string fileserverId)
		{
			try
			{
				return CreateUploadFile(filename, fileId, dbId, last, stream, fileserverId, false, "100*100", 0);
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "upload file error.", ex);
				return new FileUploadResult { FileId = fileId, Success = false, Message = ex.ToString() };
			}
		}

		public FileUploadResult Upload2Attachment(string filename, string fileId, string dbId, bool last, Stream stream)
		{
			string fileserverId = KDFileService.GetUsedFileServerID(dbId);
			if (string.IsNullOrWhiteSpace(fileserverId))
			{
				return new FileUploadResult { FileId = fileId, Success = false, Message = ResManager.LoadKDString("请把文件服务器地址设置为默认状态", "0022867000004471", SubSystemType.BOS) };
			}
			return Upload2Attachment2(filename, fileId, dbId, last, stream, fileserverId);
		}

		/// <summary>
		/// Handles one chunk of a chunked upload. With a file id it appends the stream to that
		/// file's location and updates size and completion flag; without one it creates a new file
		/// under a fresh id. When last is true the record leaves the in-progress map and, for
		/// non-preview files, a background task converts it (type 0 to SWF, type 1 to a preview
		/// file); the callback writes the resulting swflocation and count back to the database.
		/// Preview files are never written to the database.
		/// </summary>
		private FileUploadResult CreateUploadFile(string filename, string fileId, string dbId, bool last, Stream stream, string fileserverId, bool isPreviewFile = false, string nailsize = "100*100", int convertType = 0)
		{
			Context ctx = ContextFactory.GetContext(dbId);
			FileUploadResult result = new FileUploadResult { Success = true, Url = string.Empty, Message = string.Empty };
			string serverDir = KDFileService.GetFileServerDirInfo(dbId);
			// WebOperationContext.Current is null outside a web operation, so the reply content
			// type is set only when one exists.
			if (WebOperationContext.Current != null)
			{
				WebOperationContext.Current.OutgoingResponse.ContentType = "text/html;charset=utf-8";
			}
			KDFile file = null;
			if (!string.IsNullOrEmpty(fileId))
			{
				// The in-memory map is tried first because a record made by SaveNewFile lives
				// there until the last chunk; the size grows by the bytes appended, e.g. chunks of
				// 4096 and 1000 bytes give 5096.
				file = _dctKdFiles.ContainsKey(fileId) ? _dctKdFiles[fileId] : KDFileService.FindById(fileId, dbId);
				file.FileSize += SaveFile(stream, file.Location);
				KDFileLogService.LogInfoByLogModel(dbId, string.Format("修改文件{0}大小是{1}。", fileId, file.FileSize));
				file.IsCompleted = last;
				if (!isPreviewFile)
				{
					KDFileService.Update(file, dbId);
				}
			}
			// Reached on the first chunk, when no file id was given.
			if (file == null)
			{
				// A preview upload whose target already exists on disk (TempSWF\<name>\<filename>
				// for type 0, PreviewFiles\<filename> for type 1) returns success without writing
				// anything.
				if (isPreviewFile && ObjectUtils.IsNullOrEmpty(fileId))
				{
					string existPath = string.Empty;
					if (convertType == 0)
					{
						string name = Path.GetFileNameWithoutExtension(filename);
						existPath = string.Format("{0}\\{1}", Path.Combine(serverDir, "TempSWF", name), filename);
					}
					else if (convertType == 1)
					{
						existPath = Path.Combine(serverDir, PreviewFilesPath, filename);
					}
					if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(existPath) && File.Exists(existPath))
					{
						return result;
					}
				}
				// The new id taken here is the one the caller must send back with each following
				// chunk.
				file = SaveNewFile(serverDir, filename, last, stream, dbId, fileserverId, isPreviewFile, "");
				fileId = file.ID;
				KDFileLogService.LogInfoByLogModel(dbId, string.Format("新增文件{0}大小是{1}。", fileId, file.FileSize));
				// Types 0 and 1 are marked as awaiting conversion, any other type as not
				// converted; CheckSwfLocationValid and CheckPreviewLocationValid treat these
				// markers as not being paths.
				if (convertType == 0 || convertType == 1)
				{
					file.swflocation = "Converting";
					file.PreviewFilePath = "Converting";
				}
				else
				{
					file.swflocation = "NotConvert";
					file.PreviewFilePath = "NotConvert";
				}
				file.SwfCount = 0;
				if (!isPreviewFile)
				{
					KDFileService.Save(file, dbId);
				}
			}
			if (last)
			{
				// Once the last chunk is in, a later request with this id reads the record from
				// the database instead.
				lock (_dctKdFiles)
				{
					KDFileLogService.LogInfoByLogModel(dbId, string.Format("文件{0}被移除内存。", fileId));
					KDFile removed = null;
					_dctKdFiles.TryRemove(fileId, out removed);
				}
				if (!isPreviewFile)
				{
					// The file object is captured by the closure, so the callback persists
					// whatever swflocation and SwfCount the converter left on it, including an
					// error marker, whether or not the task succeeded.
					MainWorker.QuequeTask(ctx, () =>
					{
						if (convertType == 0)
						{
							ConvertFlash(dbId, file, nailsize, serverDir);
						}
						else if (convertType == 1)
						{
							ConvertPdf(dbId, file, nailsize, serverDir);
						}
					}, asyRes =>
					{
						KDFileService.UpdateSwfLocation(file, dbId, file.swflocation, file.SwfCount);
						KDFileLogService.LogInfoByLogModel(dbId, "UpdateSwfLocation - Completed");
						if (!asyRes.Success && asyRes.Exception != null)
						{
							Logger.Error("CreateUploadFile", "新增文件异常。", asyRes.Exception);
						}
					});
				}
			}
			result.FileId = file.ID;
			result.FileSize = file.FileSize;
			result.FileName = file.Name;
			return result;
		}

		/// <summary>
		/// Stores a file without creating a database record and reports where it went. A given
		/// newFileId is appended to as in CreateUploadFile; otherwise a new file is saved, with
		/// oldFileId naming it on disk. On the last chunk, SWF and preview uploads report a
		/// relative path instead of the absolute location: a .swf name gives
		/// TempSWF/&lt;oldFileId&gt;/, any other name gives PreviewFiles\&lt;filename&gt;.
		/// </summary>
		public FileUploadOnlyResult UploadOnly(string dbId, string newFileId, string oldFileId, string filename, bool last, bool isSwfFile, Stream stream)
		{
			try
			{
				if (WebOperationContext.Current != null)
				{
					WebOperationContext.Current.OutgoingResponse.ContentType = "text/html;charset=utf-8";
				}
				KDFile file = null;
				if (!string.IsNullOrEmpty(newFileId))
				{
					file = _dctKdFiles.ContainsKey(newFileId) ? _dctKdFiles[newFileId] : KDFileService.FindById(newFileId, dbId);
					file.FileSize += SaveFile(stream, file.Location);
					file.IsCompleted = last;
				}
				if (file == null)
				{
					string serverDir = KDFileService.GetFileServerDirInfo(dbId);
					// fileserverId is empty here, so the record's FileServerId becomes 0; the
					// server directory id is filled in on the next line instead.
					file = SaveNewFile(serverDir, filename, last, stream, dbId, string.Empty, isSwfFile, oldFileId);
					file.FileServerDirId = KDFileService.GetFileServerDirId(dbId).ToString();
				}
				string location = file.Location;
				if (last)
				{
					lock (_dctKdFiles)
					{
						KDFile removed;
						_dctKdFiles.TryRemove(file.ID, out removed);
					}
					if (isSwfFile && StringUtils.EqualsIgnoreCase(Path.GetExtension(filename), ".swf"))
					{
						location = GetSWFRelativePath(oldFileId);
					}
					else if (isSwfFile)
					{
						location = GetPdfRelativePath(filename);
					}
				}
				return new FileUploadOnlyResult { Success = true, FileId = file.ID, FileServerDirId = file.FileServerDirId, Location = location, RelativePath = file.RelativePath };
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "upload file error.", ex);
				return new FileUploadOnlyResult { Message = ex.ToString() };
			}
		}

		/// <summary>
		/// Lets the caller choose the thumbnail size and the conversion type that CreateUploadFile
		/// passes on to the background task.
		/// </summary>
		public FileUploadResult UploadImage2(string filename, string fileId, string dbId, bool last, string nailsize, Stream stream, string fileserverId, int convertType)
		{
			try
			{
				return CreateUploadFile(filename, fileId, dbId, last, stream, fileserverId, false, nailsize, convertType);
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "upload file error.", ex);
				return new FileUploadResult { FileId = fileId, Success = false, Message = ex.ToString() };
			}
		}

		public FileUploadResult UploadImage(string filename, string fileId, string dbId, bool last, string nailsize, Stream stream)
		{
			string fileserverId = KDFileService.GetUsedFileServerID(dbId);
			if (string.IsNullOrWhiteSpace(fileserverId))
			{
				return new FileUploadResult { FileId = fileId, Success = false, Message = ResManager.LoadKDString("请把文件服务器地址设置为默认状态", "0022867000004471", SubSystemType.BOS) };
			}
			// Conversion type 0 selects the SWF path.
			return UploadImage2(filename, fileId, dbId, last, nailsize, stream, fileserverId, 0);
		}

		/// <summary>
		/// Stores an already converted SWF under TempSWF\&lt;name&gt;\&lt;filename&gt; without a
		/// database record and returns TempSWF/&lt;name&gt;/ as the Url, where name is the file
		/// name without extension.
		/// </summary>
		public FileUploadResult UploadSwfFile(string filename, string fileId, string dbId, bool last, Stream stream, string fileserverId)
		{
			try
			{
				FileUploadResult result = CreateUploadFile(filename, fileId, dbId, last, stream, fileserverId, true, "100*100", 0);
				if (result.Success)
				{
					result.Url = GetSWFRelativePath(Path.GetFileNameWithoutExtension(filename));
				}
				return result;
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "upload file error.", ex);
				return new FileUploadResult { FileId = fileId, Success = false, Message = ex.ToString() };
			}
		}

		/// <summary>
		/// Stores a ready preview file under PreviewFiles without a database record and returns
		/// PreviewFiles\&lt;filename&gt; as the Url.
		/// </summary>
		public FileUploadResult UploadPreviewFile(string filename, string fileId, string dbId, bool last, Stream stream, string fileserverId)
		{
			try
			{
				FileUploadResult result = CreateUploadFile(filename, fileId, dbId, last, stream, fileserverId, true, "100*100", 1);
				if (result.Success)
				{
					result.Url = GetPdfRelativePath(filename);
				}
				return result;
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "Upload PreviewFile Error.", ex);
				return new FileUploadResult { FileId = fileId, Success = false, Message = ex.ToString() };
			}
		}

		/// <summary>
		/// Writes the first chunk to the path chosen by GetSaveFilePath and builds the record under
		/// a new 32-character GUID id. Only the name part of filename is kept, so directory parts
		/// sent by the client are dropped. The record goes into _dctKdFiles at once so later chunks
		/// find it; swfDirPath is set to the server directory, which conversion and delete code
		/// later join with relative paths. An empty fileserverId gives FileServerId 0.
		/// </summary>
		private KDFile SaveNewFile(string serverDir, string filename, bool last, Stream stream, string dbId, string fileserverId, bool isPreviewFile, string oldFileId = "")
		{
			filename = Path.GetFileName(filename);
			string suffix = Path.GetExtension(filename);
			string newFileId = Guid.NewGuid().ToString("N");
			string filePath = GetSaveFilePath(serverDir, filename, suffix, isPreviewFile, oldFileId, newFileId);
			long fileSize = SaveFile(stream, filePath);
			KDFile file = new KDFile
			{
				ID = newFileId,
				Name = filename,
				FileSize = fileSize,
				Location = filePath,
				RelativePath = GetRelativePath(filePath, serverDir),
				IsCompleted = last,
				suffix = suffix,
				dbid = dbId,
				FileServerId = string.IsNullOrWhiteSpace(fileserverId) ? 0 : Convert.ToInt32(fileserverId),
				swfDirPath = serverDir
			};
			_dctKdFiles.AddOrUpdate(newFileId, file, (k, v) => file);
			return file;
		}

		/// <summary>
		/// Picks where a new file goes: a .swf preview into TempSWF\&lt;name&gt;\, any other
		/// preview into PreviewFiles\, and a stored file into &lt;serverDir&gt;\&lt;suffix
		/// folder&gt;\&lt;current year&gt;\ named by the new id, or by oldFileId when one is given.
		/// </summary>
		private string GetSaveFilePath(string serverDir, string filename, string suffix, bool isPreviewFile, string oldFileId, string newFileId)
		{
			string filePath;
			if (isPreviewFile && filename.EndsWith(".swf", StringComparison.OrdinalIgnoreCase))
			{
				string name = Path.GetFileNameWithoutExtension(filename);
				string swfDir = Path.Combine(serverDir, "TempSWF", name);
				if (!Directory.Exists(swfDir))
				{
					Directory.CreateDirectory(swfDir);
				}
				filePath = string.Format("{0}\\{1}", swfDir, filename);
			}
			else if (isPreviewFile)
			{
				string previewDir = string.Format("{0}\\{1}", serverDir, PreviewFilesPath);
				if (!Directory.Exists(previewDir))
				{
					Directory.CreateDirectory(previewDir);
				}
				filePath = string.Format("{0}\\{1}", previewDir, filename);
			}
			else
			{
				string directory = GetDirectoryPath(serverDir, suffix, DateTime.Now.ToString("yyyy"));
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(oldFileId))
				{
					filePath = string.Format("{0}\\{1}{2}", directory, newFileId, suffix);
				}
				else
				{
					filePath = string.Format("{0}\\{1}{2}", directory, oldFileId, suffix);
					// oldFileId comes from the caller, so a value such as ..\x would resolve
					// outside the target directory; that case throws an invalid-file error instead
					// of writing.
					if (!IsPathInDirectory(filePath, directory))
					{
						throw new KDException("FileService.GetSaveFilePath", ResManager.LoadKDString("文件信息不正确。", "0022867030027316", SubSystemType.BOS));
					}
					// Avoids overwriting: with oldFileId abc and suffix .pdf the first try is
					// abc.pdf, then abc_1.pdf, abc_2.pdf and so on until a free name is found.
					int index = 0;
					while (File.Exists(filePath))
					{
						index++;
						filePath = string.Format("{0}\\{1}{2}", directory, oldFileId + "_" + index, suffix);
					}
				}
			}
			return filePath;
		}

		/// <summary>
		/// Appends the stream to filePath and returns the bytes written; both streams are closed.
		/// OpenOrCreate together with the seek to the end in CopyStream is what lets later chunks
		/// append. On any failure the whole file is deleted, including bytes from earlier chunks,
		/// and the exception is rethrown.
		/// </summary>
		private long SaveFile(Stream stream, string filePath)
		{
			long length;
			try
			{
				using (FileStream fileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
				{
					length = CopyStream(stream, fileStream);
					fileStream.Close();
					stream.Close();
				}
			}
			catch (Exception)
			{
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
				}
				throw;
			}
			return length;
		}

		/// <summary>
		/// Moves the destination to its end so existing content is kept, then copies in LENGTH-byte
		/// blocks; a 10000-byte source is read as 4096, 4096 and 1808 bytes and returns 10000.
		/// </summary>
		private long CopyStream(Stream sourceStream, Stream destStream)
		{
			destStream.Seek(0L, SeekOrigin.End);
			byte[] buffer = new byte[LENGTH];
			int count;
			long total = 0L;
			while ((count = sourceStream.Read(buffer, 0, LENGTH)) > 0)
			{
				destStream.Write(buffer, 0, count);
				total += count;
			}
			return total;
		}

		/// <summary>
		/// Converts a stored upload to SWF: a converter chosen by document type writes a temporary
		/// PDF, then an external tool turns the PDF into SWF. swflocation is set to convertError
		/// first, so every early return leaves that marker; only a successful SWF conversion
		/// replaces it with TempSWF/&lt;id&gt;/ and the file count. Types that need no preview get
		/// NotSupportFileReview and a thumbnail attempt instead. The temporary PDF directory is
		/// removed in the finally block.
		/// </summary>
		private void ConvertFlash(string dbId, KDFile file, string nailsize, string serverDir)
		{
			file.swflocation = "convertError";
			file.PreviewFilePath = string.Empty;
			file.SwfCount = 0;
			KDFileLogService.LogInfoByLogModel(dbId, "step1：开始进入文件转换");
			DocumentType documentType = DocumentConvertHelper.GetDocumentType(file.suffix);
			KDFileLogService.LogInfoByLogModel(dbId, string.Format("step2：获取文档类型，当前文档是：{0}，其获取到的DocumentType是：{1}", file.Name, documentType));
			string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
			KDFileLogService.LogInfoByLogModel(dbId, string.Format("step3：当前工作目录是：{0}", baseDirectory));
			Context ctx = ContextFactory.GetContext(dbId);
			if (!DocumentTypeHelper.NeedConvertToPreviewFile(ctx, documentType))
			{
				KDFileLogService.LogInfoByLogModel(dbId, "step4：需要进行文档转换？：false");
				KDFileLogService.LogInfoByLogModel(dbId, "step5：当前文档不支持文件预览，正常退出");
				file.swflocation = "NotSupportFileReview";
				ConvertNail(ctx, file, nailsize, serverDir, documentType);
				return;
			}
			KDFileLogService.LogInfoByLogModel(dbId, "step4：需要进行文档转换？：true");
			IPDFConverter converter = DocumentConvertHelper.GetDocumentConverter(documentType);
			if (converter == null)
			{
				return;
			}
			KDFileLogService.LogInfoByLogModel(dbId, "step6：成功获取到文档转换器，准备进入文档类型转换");
			string pdfFilePath = SwfTempDirHelper.GetTargetPDFFilePath(file, file.swfDirPath);
			string pdfDirectory = Path.GetDirectoryName(pdfFilePath);
			try
			{
				if (!converter.Convert(file.Location, pdfFilePath))
				{
					return;
				}
				string swfTool = DocumentConvertHelper.GetSwfToolByStuffix(DocumentType.PDF);
				KDFileLogService.LogInfoByLogModel(dbId, string.Format("step8：SwfTool路径是:{0}", swfTool));
				string swfFilePath = SwfTempDirHelper.GetTargetSWFFilePath(file, file.swfDirPath);
				// An existing SWF file ends the conversion without running the tool.
				if (File.Exists(swfFilePath))
				{
					KDFileLogService.LogInfo(dbId, string.Format("文件服务端上传文件完成开始转换swf文件，发现已经有“{0}”文件了，可能用户一上传完成直接就预览了，发生应用服务端已经转换完成并开始上传了，此时放弃swf转换。", swfFilePath));
					return;
				}
				if (DocumentConvertHelper.PDF2Swf(swfTool, pdfFilePath, swfFilePath, baseDirectory))
				{
					KDFileLogService.LogInfoByLogModel(dbId, "PDF2Swf - Completed");
					file.swflocation = GetSWFRelativePath(file.ID);
					file.SwfCount = GetSWFCount(file);
				}
				else
				{
					// A failed PDF-to-SWF step removes the partly written SWF directory.
					DeleteDirectory(Path.GetDirectoryName(swfFilePath));
				}
			}
			finally
			{
				DeleteDirectory(pdfDirectory);
			}
		}

		/// <summary>
		/// Like ConvertFlash but for the preview-file path: the converter writes the preview
		/// directly, and PreviewFilePath starts as convertError and becomes
		/// PreviewFiles\&lt;id&gt;&lt;preview extension&gt; only when the output file exists.
		/// swflocation is cleared here.
		/// </summary>
		private void ConvertPdf(string dbId, KDFile kFile, string nailsize, string serverDir)
		{
			kFile.swflocation = string.Empty;
			kFile.PreviewFilePath = "convertError";
			kFile.SwfCount = 0;
			KDFileLogService.LogInfoByLogModel(dbId, "step1：开始进入文件转换");
			DocumentType documentType = DocumentConvertHelper.GetDocumentType(kFile.suffix);
			KDFileLogService.LogInfoByLogModel(dbId, string.Format("step2：获取文档类型，当前文档是：{0}，其获取到的DocumentType是：{1}", kFile.Name, documentType));
			string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
			KDFileLogService.LogInfoByLogModel(dbId, string.Format("step3：当前工作目录是：{0}", baseDirectory));
			Context ctx = ContextFactory.GetContext(dbId);
			if (!DocumentTypeHelper.NeedConvertToPreviewFile(ctx, documentType))
			{
				KDFileLogService.LogInfoByLogModel(dbId, "step4：需要进行文档转换？：false");
				KDFileLogService.LogInfoByLogModel(dbId, "step5：当前文档不支持文件预览，正常退出");
				kFile.PreviewFilePath = "NotSupportFileReview";
				ConvertNail(ctx, kFile, nailsize, serverDir, documentType);
				return;
			}
			KDFileLogService.LogInfoByLogModel(dbId, "step4：需要进行文档转换？：true");
			IPDFConverter converter = DocumentConvertHelper.GetDocumentConverterForTxt(documentType);
			if (converter == null)
			{
				return;
			}
			KDFileLogService.LogInfoByLogModel(dbId, "step6：成功获取到文档转换器，准备进入文档类型转换");
			string previewFilePath = SwfTempDirHelper.GetTargetPreviewFilePath(kFile, kFile.swfDirPath);
			if (!converter.Convert(kFile.Location, previewFilePath))
			{
				return;
			}
			if (File.Exists(previewFilePath))
			{
				kFile.PreviewFilePath = GetPdfRelativePath(kFile.ID + DocumentTypeHelper.GetPreviewFileExtension(kFile.suffix));
				return;
			}
			Logger.Info("BOS", string.Format("编码为{0}、名称为{1}的文件转换预览文件失败，转换逻辑正常执行下来了，但是没有生成预览文件。", kFile.ID, kFile.Name));
		}

		/// <summary>
		/// Makes a thumbnail only for types that need one, at ThumbNail\&lt;id&gt;&lt;extension&gt;
		/// under serverDir; nailsize, width and height are passed by reference so the saved record
		/// holds the values the resize step reports. No record is saved when no thumbnail file
		/// appears.
		/// </summary>
		private void ConvertNail(Context ctx, KDFile file, string nailsize, string serverDir, DocumentType documentType)
		{
			if (!DocumentConvertHelper.NeedConvertToNail(documentType))
			{
				return;
			}
			string nailPath = GetNailFilePath(serverDir, file);
			int width = 0, height = 0;
			ResizePicture.Convert(file.Location, nailPath, ref nailsize, ref width, ref height);
			if (!File.Exists(nailPath))
			{
				return;
			}
			NailFileInfo nailInfo = new NailFileInfo { ThumbnailId = Guid.NewGuid().ToString(), ThumbnailLocation = nailPath, MasterWidth = width, MasterHeight = height, ThumbnailSizeArg = nailsize };
			file.ThumbnailId = nailInfo.ThumbnailId;
			KDFileService.SaveNailInfo(ctx, nailInfo);
		}

		/// <summary>
		/// Forward-slash path relative to the server directory; id abc gives TempSWF/abc/, to which
		/// GetSwfFileById appends &lt;id&gt;.swf.
		/// </summary>
		private string GetSWFRelativePath(string fileId)
		{
			return string.Format("TempSWF/{0}/", fileId);
		}

		/// <summary>
		/// Backslash path relative to the server directory; a.pdf gives PreviewFiles\a.pdf.
		/// </summary>
		private string GetPdfRelativePath(string fileName)
		{
			return string.Format("{0}\\{1}", PreviewFilesPath, fileName);
		}

		/// <summary>
		/// Counts the files in TempSWF\&lt;id&gt;, which becomes SwfCount; GetSWFDirectory creates
		/// the folder when missing, so a missing folder counts as 0.
		/// </summary>
		private int GetSWFCount(KDFile file)
		{
			string directory = GetSWFDirectory(file);
			string[] files = Directory.GetFiles(directory);
			if (files == null)
			{
				return 0;
			}
			return files.Count();
		}

		private string GetSWFDirectory(KDFile file)
		{
			string directory = Path.Combine(file.swfDirPath, "TempSWF");
			CreatDirectory(directory);
			directory = Path.Combine(directory, file.ID);
			CreatDirectory(directory);
			return directory;
		}

		/// <summary>
		/// Deletes the database record before the physical files; an empty id returns an
		/// invalid-file message without touching anything.
		/// </summary>
		public DeleteResult Delete(string fileId, string dbId)
		{
			try
			{
				if (WebOperationContext.Current != null)
				{
					WebOperationContext.Current.OutgoingResponse.ContentType = "text/html;charset=utf-8";
				}
				if (string.IsNullOrEmpty(fileId))
				{
					return new DeleteResult { Message = ResManager.LoadKDString("文件信息不正确。", "0022867030027316", SubSystemType.BOS) };
				}
				Context ctx = ContextFactory.GetContext(dbId);
				KDFile kFile = KDFileService.FindById(fileId, dbId);
				KDFileService.Delete(kFile, dbId);
				return DeletePhysicalFile(kFile, ctx);
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "Delete file error.fileid:" + fileId, ex);
				return new DeleteResult { Message = ex.ToString() };
			}
		}

		/// <summary>
		/// Same as Delete, but for a transfer record looked up by its own id.
		/// </summary>
		public DeleteResult DeleteTransferRecord(string fId, string dbId)
		{
			try
			{
				if (WebOperationContext.Current != null)
				{
					WebOperationContext.Current.OutgoingResponse.ContentType = "text/html;charset=utf-8";
				}
				if (string.IsNullOrEmpty(fId))
				{
					return new DeleteResult { Message = ResManager.LoadKDString("文件信息不正确。", "0022867030027316", SubSystemType.BOS) };
				}
				Context ctx = ContextFactory.GetContext(dbId);
				KDFile kFile = KDFileService.GetTransferRecord(ctx, fId);
				KDFileService.DeleteTransferRecord(ctx, fId);
				return DeletePhysicalFile(kFile, ctx);
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "Delete file error.fileid:" + fId, ex);
				return new DeleteResult { Message = ex.ToString() };
			}
		}

		/// <summary>
		/// Deletes files named by the caller, with no database record. The location must resolve
		/// inside the server directory and a real swflocation inside its TempSWF folder; otherwise
		/// nothing is deleted and an invalid-file message is returned. An empty location passes the
		/// first check.
		/// </summary>
		public DeleteResult DeleteOnly(string dbId, string location, string swflocation)
		{
			try
			{
				Context ctx = ContextFactory.GetContext(dbId);
				KDFile kFile = new KDFile { Location = location, swflocation = swflocation, swfDirPath = KDFileService.GetFileServerDirInfo(dbId) };
				if ((!string.IsNullOrEmpty(location) && !IsPathInDirectory(location, kFile.swfDirPath))
					|| (CheckSwfLocationValid(kFile) && !IsPathInDirectory(CombineSwfPath(kFile.swfDirPath, swflocation), Path.Combine(kFile.swfDirPath, "TempSWF"))))
				{
					return new DeleteResult { Message = ResManager.LoadKDString("文件信息不正确。", "0022867030027316", SubSystemType.BOS) };
				}
				return DeletePhysicalFile(kFile, ctx);
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "Delete file error.", ex);
				return new DeleteResult { Message = ex.ToString() };
			}
		}

		/// <summary>
		/// Removes, in order, the stored file, the SWF folder, the preview file and the thumbnail
		/// with its record; each step is skipped when its path is empty, a status marker or absent
		/// on disk. A null record gives a not-found message, and exceptions from file operations go
		/// to the caller's catch.
		/// </summary>
		private DeleteResult DeletePhysicalFile(KDFile kFile, Context ctx)
		{
			if (kFile == null)
			{
				return new DeleteResult { Message = ResManager.LoadKDString("找不到该文件。", "0022867000003370", SubSystemType.BOS) };
			}
			if (File.Exists(kFile.Location))
			{
				File.Delete(kFile.Location);
			}
			if (CheckSwfLocationValid(kFile))
			{
				string swfPath = CombineSwfPath(kFile.swfDirPath, kFile.swflocation);
				if (Directory.Exists(swfPath))
				{
					Directory.Delete(swfPath, true);
				}
			}
			if (CheckPreviewLocationValid(kFile))
			{
				string previewPath = Path.Combine(kFile.swfDirPath, kFile.PreviewFilePath);
				if (File.Exists(previewPath))
				{
					File.Delete(previewPath);
				}
			}
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(kFile.ThumbnailId))
			{
				NailFileInfo nailInfo = KDFileService.GetNailFileInfoById(ctx, kFile.ThumbnailId);
				if (nailInfo != null)
				{
					KDFileService.DeleteNailInfo(ctx, kFile.ThumbnailId);
					if (File.Exists(nailInfo.ThumbnailLocation))
					{
						File.Delete(nailInfo.ThumbnailLocation);
					}
				}
			}
			return new DeleteResult { Success = true, Message = ResManager.LoadKDString("文件已删除。", "0022867030027317", SubSystemType.BOS) };
		}

		/// <summary>
		/// Returns the whole file, exactly as FileContent does.
		/// </summary>
		public byte[] ImagePreview(string fileId, string dbId)
		{
			return FileContent(fileId, dbId);
		}

		/// <summary>
		/// Returns the whole stored file as one byte array, preferring an in-progress record from
		/// _dctKdFiles; an empty id, a missing record or any error is logged and gives null.
		/// </summary>
		public byte[] FileContent(string fileId, string dbId)
		{
			try
			{
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fileId))
				{
					KDFileLogService.LogInfo(dbId, "调用 FileService.FileContent 方法传入FileId为空。");
					return null;
				}
				KDFile kFile = _dctKdFiles.ContainsKey(fileId) ? _dctKdFiles[fileId] : KDFileService.FindById(fileId, dbId);
				if (kFile == null)
				{
					KDFileLogService.LogInfo(dbId, string.Format("调用 FileService.FileContent 方法传入FileId“{0}”取KDFile对象值时为null。", fileId));
					return null;
				}
				byte[] content = null;
				using (FileStream fileStream = new FileStream(kFile.Location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					content = new byte[fileStream.Length];
					fileStream.Read(content, 0, (int)fileStream.Length);
					fileStream.Close();
				}
				return content;
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(fileId, "调用 FileService.FileContent 方法返回完整文件的字节数组失败。", ex);
				return null;
			}
		}

		/// <summary>
		/// Returns one part of the original file, or of its thumbnail when nail is "1"; startIndex
		/// is the offset the caller got back with the previous part.
		/// </summary>
		public FileDownloadResult GetFileByPart(string fileId, string dbId, long startIndex, string nail)
		{
			try
			{
				KDFile kFile = GetDownloadKDFileById(fileId, dbId);
				Context ctx = ContextFactory.GetContext(dbId);
				string location = GetFileLocation(ctx, kFile, nail);
				return GetFileCommon(fileId, kFile, startIndex, location);
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "FileService GetFileByPart error.", ex);
				return new FileDownloadResult { FileId = fileId, Success = false, Message = ex.ToString(), IsLast = true };
			}
		}

		/// <summary>
		/// Any nail value other than "1" keeps the original. Otherwise an existing thumbnail file
		/// is used; failing that, one is made on demand under the record's ThumbNailPath, and both
		/// the thumbnail record and the file's link to it are saved. When no thumbnail can be made,
		/// the original location is returned.
		/// </summary>
		private string GetFileLocation(Context ctx, KDFile kFile, string nail)
		{
			string location = kFile.Location;
			if (nail != "1")
			{
				return location;
			}
			if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(kFile.ThumbnailId))
			{
				NailFileInfo nailInfo = KDFileService.GetNailFileInfoById(ctx, kFile.ThumbnailId);
				if (nailInfo != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(nailInfo.ThumbnailLocation) && File.Exists(nailInfo.ThumbnailLocation))
				{
					return nailInfo.ThumbnailLocation;
				}
			}
			DocumentType documentType = DocumentConvertHelper.GetDocumentType(kFile.suffix);
			if (!DocumentConvertHelper.NeedConvertToNail(documentType))
			{
				return location;
			}
			string sourcePath = kFile.Location;
			string nailPath = GetNailFilePath(kFile.ThumbNailPath, kFile);
			int width = 0, height = 0;
			string nailsize = string.Empty;
			ResizePicture.Convert(sourcePath, nailPath, ref nailsize, ref width, ref height);
			if (File.Exists(nailPath))
			{
				NailFileInfo newNailInfo = new NailFileInfo { ThumbnailId = Guid.NewGuid().ToString(), ThumbnailLocation = nailPath, MasterWidth = width, MasterHeight = height, ThumbnailSizeArg = nailsize };
				kFile.ThumbnailId = newNailInfo.ThumbnailId;
				KDFileService.SaveNailInfo(ctx, newNailInfo);
				KDFileService.UpdateFileNailNumber(ctx, kFile.ID, kFile.ThumbnailId);
				location = newNailInfo.ThumbnailLocation;
			}
			return location;
		}

		/// <summary>
		/// Looks for the SWF first under the application base directory, then under the record's
		/// swfDirPath; swflocation TempSWF/abc/ and id abc give ...\TempSWF\abc\abc.swf in either
		/// place.
		/// </summary>
		public FileDownloadResult GetSwfFileById(string fileId, string dbId, int startIndex)
		{
			try
			{
				KDFile kFile = GetDownloadKDFileById(fileId, dbId);
				string swfPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, kFile.swflocation, kFile.ID + ".swf").Replace("/", "\\");
				if (!File.Exists(swfPath))
				{
					swfPath = CombineSwfPath(kFile.swfDirPath, kFile.swflocation + fileId + ".swf");
					if (!File.Exists(swfPath))
					{
						return new FileDownloadResult { FileId = fileId, Success = false, IsLast = true, Message = ResManager.LoadKDString("SWF中间预览文件不存在，可能原因：历史曾重装过文件服务器 或 文件服务器版本高于业务站点版本。", "0022867000006546", SubSystemType.BOS) };
					}
				}
				FileDownloadResult result = GetFileCommon(fileId, kFile, startIndex, swfPath);
				result.FileName = fileId + ".swf";
				return result;
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "GetSwfFileById Method Error.", ex);
				return new FileDownloadResult { FileId = fileId, Success = false, Message = ex.ToString(), IsLast = true };
			}
		}

		/// <summary>
		/// The preview path is swfDirPath joined with the stored relative PreviewFilePath; the
		/// download name is the id plus the preview extension for the file's suffix.
		/// </summary>
		public FileDownloadResult GetPreviewFileById(string fileId, string dbId, int startIndex)
		{
			try
			{
				KDFile kFile = GetDownloadKDFileById(fileId, dbId);
				string previewPath = Path.Combine(kFile.swfDirPath, kFile.PreviewFilePath);
				if (!File.Exists(previewPath))
				{
					return new FileDownloadResult { FileId = fileId, Success = false, IsLast = true, Message = string.Format(ResManager.LoadKDString("预览失败，路径为“{0}”的预览文件不存在", "0022867030033046", SubSystemType.BOS), previewPath) };
				}
				FileDownloadResult result = GetFileCommon(fileId, kFile, startIndex, previewPath);
				result.FileName = fileId + DocumentTypeHelper.GetPreviewFileExtension(kFile.suffix);
				return result;
			}
			catch (Exception ex)
			{
				KDFileLogService.Log(dbId, "GetPreviewFileById Method Error.", ex);
				return new FileDownloadResult { FileId = fileId, Success = false, Message = ex.ToString(), IsLast = true };
			}
		}

		/// <summary>
		/// Reads one part of up to 4194304 bytes (4 MB) at startIndex and returns it as Base64. The
		/// returned StartIndex is startIndex plus the full part size, and IsLast is set when fewer
		/// bytes than a full part were read. For a 10000000-byte file, offsets 0 and 4194304 return
		/// full parts and offset 8388608 returns 1611392 bytes with IsLast true; a file of exactly
		/// 4194304 bytes takes a second call returning zero bytes to end. A missing file drops the
		/// cached record and returns a failed, last result.
		/// </summary>
		public FileDownloadResult GetFileCommon(string fileId, KDFile file, long startIndex, string location)
		{
			FileDownloadResult result = new FileDownloadResult { FileId = fileId, IsLast = true, FileName = file.Name };
			if (string.IsNullOrEmpty(location) || !File.Exists(location))
			{
				if (_dctDownLoadKdFiles.Keys.Contains(fileId))
				{
					KDFile removed;
					_dctDownLoadKdFiles.TryRemove(fileId, out removed);
				}
				result.Message = ResManager.LoadKDString("文件已被移动或删除", "0022867030027315", SubSystemType.BOS);
				return result;
			}
			FileInfo fileInfo = new FileInfo(location);
			long fileLength = fileInfo.Length;
			int partSize = 4194304;
			long readLength = fileLength > partSize + startIndex ? partSize : fileLength - startIndex;
			byte[] buffer = new byte[readLength];
			using (FileStream fileStream = new FileStream(location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				// A newly opened stream is at position 0, so seeking from Current here is the same
				// as seeking from the beginning.
				fileStream.Seek(startIndex, SeekOrigin.Current);
				fileStream.Read(buffer, 0, buffer.Length);
			}
			result.StartIndex = startIndex + partSize;
			result.FilePart = buffer.ToBase64();
			result.FileSize = fileLength;
			result.Success = true;
			result.IsLast = readLength < partSize;
			if (result.IsLast)
			{
				KDFile removed = null;
				if (_dctDownLoadKdFiles.Keys.Contains(fileId))
				{
					_dctDownLoadKdFiles.TryRemove(fileId, out removed);
				}
			}
			return result;
		}

		/// <summary>
		/// Throws on an empty id or when no record exists; a found record is cached in
		/// _dctDownLoadKdFiles for the next parts of the same download.
		/// </summary>
		private KDFile GetDownloadKDFileById(string fileId, string dbId)
		{
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fileId))
			{
				throw new KDException("GetKDFileById", ResManager.LoadKDString("传入参数FileId值为空。", "0022867000008368", SubSystemType.BOS));
			}
			KDFile kFile = null;
			if (_dctDownLoadKdFiles.ContainsKey(fileId))
			{
				kFile = _dctDownLoadKdFiles[fileId];
			}
			else
			{
				kFile = KDFileService.GetKDFileById(fileId, dbId);
				if (kFile == null)
				{
					throw new KDException("GetKDFileById", string.Format(ResManager.LoadKDString("不存在文件{0}的记录", "0022867000005452", SubSystemType.BOS), fileId));
				}
				_dctDownLoadKdFiles[fileId] = kFile;
			}
			return kFile;
		}

		/// <summary>
		/// Wraps a directory creation failure in a localized error that names the path.
		/// </summary>
		private void CreatDirectory(string directory)
		{
			if (!Directory.Exists(directory))
			{
				try
				{
					Directory.CreateDirectory(directory);
				}
				catch (Exception ex)
				{
					throw new KDException("FileService.CreatDirectory", string.Format(ResManager.LoadKDString("文件服务器下创建路径为“{0}”的目录失败，请确保目录路径的合法性，可先手动在文件服务器下创建该目录，同时为该目录赋予 Network Service 用户的读写权限。", "0022867000007543", SubSystemType.BOS), directory), ex);
				}
			}
		}

		/// <summary>
		/// Removal here is best-effort: empty or missing paths are ignored, a folder whose name
		/// ends in App_Data is left alone, and errors are only logged.
		/// </summary>
		private void DeleteDirectory(string path)
		{
			try
			{
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(path) || !Directory.Exists(path))
				{
					return;
				}
				DirectoryInfo directoryInfo = new DirectoryInfo(path);
				if (directoryInfo.Name.EndsWith("App_Data", StringComparison.OrdinalIgnoreCase))
				{
					return;
				}
				DirectoryInfo[] subDirectories = directoryInfo.GetDirectories();
				foreach (DirectoryInfo subDirectory in subDirectories)
				{
					subDirectory.Delete(true);
				}
				directoryInfo.Delete(true);
			}
			catch (Exception ex)
			{
				KDFileLogService.Log("FileService", string.Format("delete directiory errored.path is {0}", path), ex);
			}
		}

		/// <summary>
		/// Builds and creates &lt;serverDir&gt;\&lt;suffix folder&gt;\&lt;year&gt; step by step, so
		/// each level exists before the next is added.
		/// </summary>
		private string GetDirectoryPath(string serverDir, string suffix, string year)
		{
			CreatDirectory(serverDir);
			string directory = Path.Combine(serverDir, GetSuffixPath(suffix));
			CreatDirectory(directory);
			directory = Path.Combine(directory, year);
			CreatDirectory(directory);
			return directory;
		}

		/// <summary>
		/// Starts a background copy of files from onlineFileDir into this server's storage for one
		/// database and returns at once; progress is read with QueryMappingProgress. The id is
		/// added to MappingList under LockObject so a second request for the same database gets a
		/// busy message, and every early return and the completion callback take it off again.
		/// </summary>
		public FileServiceResult OnlineFileMapping(string dbId, string onlineFileDir)
		{
			try
			{
				lock (LockObject)
				{
					if (MappingList.Contains(dbId))
					{
						return new FileServiceResult { Message = ResManager.LoadKDString("当前数据中心已经存在用户在进行线上附件映射，请稍后重试。", "0022867030032662", SubSystemType.BOS) };
					}
					MappingList.Add(dbId);
				}
				if (!Directory.Exists(onlineFileDir))
				{
					MappingList.Remove(dbId);
					return new FileServiceResult { Message = ResManager.LoadKDString("映射路径不存在，请确保待迁移文件夹已拷贝至文件服务器。", "0022867030032663", SubSystemType.BOS) };
				}
				Context ctx = ContextFactory.GetContext(dbId);
				string usedFileServerId = KDFileService.GetUsedFileServerID(ctx.DBId);
				if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(usedFileServerId))
				{
					MappingList.Remove(dbId);
					return new FileServiceResult { Message = ResManager.LoadKDString("请把文件服务器地址设置为默认状态", "0022867000004471", SubSystemType.BOS) };
				}
				int fileServerId = Convert.ToInt32(usedFileServerId);
				string fileServerDirId = ObjectUtils.GetString(KDFileService.GetFileServerDirId(ctx.DBId));
				// The callback runs whether the job succeeded or not: it clears the running and
				// abort flags, marks progress finished, and records the exception text when the
				// job failed.
				MainWorker.QuequeTask(ctx, () =>
				{
					OnlineFileMapping(ctx, onlineFileDir, fileServerId, fileServerDirId);
				}, asyRes =>
				{
					MappingList.Remove(ctx.DBId);
					AbortMappingList.Remove(ctx.DBId);
					lock (LockQueryObject)
					{
						QueryMapInfoResult mapInfo = QueryMapInfos.GetOrAdd(ctx.DBId, new QueryMapInfoResult());
						mapInfo.IsFinished = true;
						if (!asyRes.Success && asyRes.Exception != null)
						{
							mapInfo.Success = false;
							string message = string.Format(ResManager.LoadKDString("{0} DbId：{1} 附件映射发生未知异常，错误提示信息：{2}", "0022867030032665", SubSystemType.BOS), DateTime.Now, ctx.DBId, asyRes.Exception.ToString());
							mapInfo.Message = message;
							mapInfo.AddLogMessage(message);
							KDFileLogService.Log(ctx.DBId, "OnlineFileMapping Error.", asyRes.Exception);
						}
						mapInfo.AddLogMessage(string.Format("{0} DbId：{1} 映射结束。", DateTime.Now, ctx.DBId));
					}
				});
				return new FileServiceResult { Success = true, Message = string.Empty };
			}
			catch (Exception ex)
			{
				MappingList.Remove(dbId);
				KDFileLogService.Log(dbId, "OnlineFileMapping Error.", ex);
				return new FileServiceResult { Message = ex.ToString() };
			}
		}

		/// <summary>
		/// For each online storage record, finds the uploaded file whose name appears in the
		/// record's old location, copies it to &lt;serverDir&gt;\&lt;suffix folder&gt;\&lt;creation
		/// year&gt;\&lt;id&gt;&lt;suffix&gt;, copies its SWF as well, and repoints the record at
		/// the local copy with FileStorage 0. Records with no match, a missing source or an error
		/// are counted and logged and the loop moves on. After each file it stops if an abort was
		/// requested, and changed records are written in batches by UpdateMappingInfo, with a final
		/// flush.
		/// </summary>
		private void OnlineFileMapping(Context ctx, string onlineFileDir, int fileServerId, string fileServerDirId)
		{
			string serverDir = KDFileService.GetFileServerDirInfo(ctx.DBId);
			string swfDirPath = Path.Combine(serverDir, "TempSWF");
			string awsSwfDirPath = Path.Combine(onlineFileDir, "SwfFiles");
			// Config ids are cached per database; the list is filled only while empty.
			List<int> configIds = AwsConfigIdDic.GetOrAdd(ctx.DBId, new List<int>());
			if (configIds.Count <= 0)
			{
				configIds.AddRange(KDFileService.GetAwsConfigIdList(ctx));
			}
			List<KDFile> awsFiles = KDFileService.GetAwsFileInfoList(ctx, configIds);
			string[] onlineFiles = Directory.GetFiles(onlineFileDir);
			Dictionary<string, string> onlineFileDic = onlineFiles
				.Select(p => new KeyValuePair<string, string>(Path.GetFileName(p), p))
				.ToDictionary(k => k.Key, v => v.Value);
			List<KDFile> mappedFiles = new List<KDFile>();
			QueryMapInfoResult mapInfo = QueryMapInfos.GetOrAdd(ctx.DBId, new QueryMapInfoResult());
			mapInfo.Total = awsFiles.Count;
			for (int i = 0; i < awsFiles.Count; i++)
			{
				mapInfo.Current = i + 1;
				KDFile kFile = awsFiles[i];
				try
				{
					// Matching is by substring: the first file name found anywhere in the record's
					// location, ignoring case, is taken.
					string fileName = onlineFileDic.Keys.FirstOrDefault(a => kFile.Location.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0);
					if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fileName))
					{
						mapInfo.ErrorCount += 1;
						mapInfo.AddLogMessage(string.Format("{0} Error DbId：{1}、文件编码：{2}、存储路径：{3} 的附件记录，查无物理映射文件。", DateTime.Now, ctx.DBId, kFile.ID, kFile.Location));
						continue;
					}
					string sourcePath = onlineFileDic[fileName];
					if (!File.Exists(sourcePath))
					{
						mapInfo.ErrorCount += 1;
						mapInfo.AddLogMessage(string.Format("{0} Error DbId：{1}、文件编码：{2}、存储路径：{3} 的附件记录，指向路径为“{4}”的物理文件不存在。", DateTime.Now, ctx.DBId, kFile.ID, kFile.Location, sourcePath));
						continue;
					}
					string directory = GetDirectoryPath(serverDir, kFile.suffix, kFile.CreateTime.ToString("yyyy"));
					string targetPath = Path.Combine(directory, kFile.ID + kFile.suffix);
					File.Copy(sourcePath, targetPath, true);
					kFile.FileServerDirId = fileServerDirId;
					kFile.Location = targetPath;
					kFile.RelativePath = GetRelativePath(targetPath, serverDir);
					kFile.swflocation = OnlineSwfFileMapping(awsSwfDirPath, swfDirPath, kFile);
					kFile.FileStorage = 0;
					kFile.FileServerId = fileServerId;
					kFile.PreviewFilePath = string.Empty;
					mappedFiles.Add(kFile);
				}
				catch (Exception ex)
				{
					mapInfo.ErrorCount += 1;
					mapInfo.AddLogMessage(string.Format("{0} Error DbId：{1}、文件编码：{2}、存储路径：{3} 的附件记录，映射过程发生未知异常，错误提示信息：{4}。", DateTime.Now, ctx.DBId, kFile.ID, kFile.Location, ex));
				}
				if (AbortMappingList.Contains(ctx.DBId))
				{
					mapInfo.AddLogMessage(string.Format("{0} DbId：{1} 根据用户请求，已停止映射。", DateTime.Now, ctx.DBId));
					break;
				}
				UpdateMappingInfo(ctx, mappedFiles, false);
			}
			UpdateMappingInfo(ctx, mappedFiles, true);
		}

		/// <summary>
		/// Copies a record's SWF from the uploaded SwfFiles folder. swflocation must split on
		/// /SwfFiles/ into exactly two parts; for x/SwfFiles/abc.swf the source is &lt;online
		/// dir&gt;\SwfFiles\abc.swf, the copy lands at TempSWF\&lt;id&gt;\&lt;id&gt;.swf, and
		/// TempSWF/&lt;id&gt;/ is returned. An empty value gives empty; any other split count or a
		/// missing source keeps the old value.
		/// </summary>
		private string OnlineSwfFileMapping(string awsSwfDirPath, string swfDirPath, KDFile kFile)
		{
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(kFile.swflocation))
			{
				return string.Empty;
			}
			string[] parts = kFile.swflocation.Split(new string[] { "/SwfFiles/" }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length != 2)
			{
				return kFile.swflocation;
			}
			string sourcePath = Path.Combine(awsSwfDirPath, parts[1]);
			if (!File.Exists(sourcePath))
			{
				return kFile.swflocation;
			}
			if (!Directory.Exists(swfDirPath))
			{
				try
				{
					Directory.CreateDirectory(swfDirPath);
				}
				catch
				{
					// A folder that cannot be created is reported with a message naming the folder
					// to create by hand.
					throw new Exception(string.Format(ResManager.LoadKDString("请先在文件服务器上创建目录{0},并授予该目录用户NetWork Service读写权限。", "0022867030028368", SubSystemType.BOS), swfDirPath));
				}
			}
			string targetPath = Path.Combine(swfDirPath, kFile.ID, kFile.ID + ".swf");
			CreatDirectory(Path.GetDirectoryName(targetPath));
			File.Copy(sourcePath, targetPath, true);
			return GetSWFRelativePath(kFile.ID);
		}

		/// <summary>
		/// Writes pending records only once 20 have built up, or at any count when flushing, then
		/// adds them to SuccessCount and empties the list; the 20th mapped file thus triggers a
		/// write of 20.
		/// </summary>
		private void UpdateMappingInfo(Context ctx, List<KDFile> kFiles, bool isFlush = false)
		{
			if (kFiles.Count < 20 && !isFlush)
			{
				return;
			}
			KDFileService.UpdateMappingInfo(ctx, kFiles.ToList());
			QueryMapInfoResult mapInfo = QueryMapInfos.GetOrAdd(ctx.DBId, new QueryMapInfoResult());
			mapInfo.SuccessCount += kFiles.Count;
			kFiles.Clear();
		}

		/// <summary>
		/// Asks a running mapping job to stop after its current file; the check outside the lock is
		/// repeated under LockObject so the id is not added twice. Success is reported even when no
		/// job is running.
		/// </summary>
		public FileServiceResult AbortOnlineFileMapping(string dbId)
		{
			if (!AbortMappingList.Contains(dbId))
			{
				lock (LockObject)
				{
					if (!AbortMappingList.Contains(dbId))
					{
						AbortMappingList.Add(dbId);
					}
				}
			}
			return new FileServiceResult { Success = true, Message = string.Empty };
		}

		/// <summary>
		/// Returns a snapshot from GetQueryResult; once a finished run has been read, its progress
		/// is replaced by a fresh object so the next query starts clean.
		/// </summary>
		public QueryMapInfoResult QueryMappingProgress(string dbId)
		{
			QueryMapInfoResult result;
			lock (LockQueryObject)
			{
				QueryMapInfoResult mapInfo = QueryMapInfos.GetOrAdd(dbId, new QueryMapInfoResult());
				result = mapInfo.GetQueryResult();
				if (mapInfo.IsFinished)
				{
					QueryMapInfos[dbId] = new QueryMapInfoResult();
				}
			}
			return result;
		}

		/// <summary>
		/// Any exception comes back as the message of a failed result.
		/// </summary>
		public FileServiceResult UpdateFileServerInfoCache(string dbId)
		{
			try
			{
				KDFileService.UpdateFileServerInfoCache(dbId);
				return new FileServiceResult { Success = true, Message = ResManager.LoadKDString("文件服务缓存已更新。", "0022867030027318", SubSystemType.BOS) };
			}
			catch (Exception ex)
			{
				return new FileServiceResult { Success = false, Message = ex.ToString() };
			}
		}

		public FileServiceResult ClearCloudStorageCache()
		{
			try
			{
				_dctCloudService.Clear();
				return new FileServiceResult { Success = true, Message = string.Empty };
			}
			catch (Exception ex)
			{
				return new FileServiceResult { Success = false, Message = ex.ToString() };
			}
		}

		public FileServiceResult Test()
		{
			return new FileServiceResult { Success = true, Message = string.Empty };
		}

		/// <summary>
		/// Creates the cloud storage plugin named for this database and tests the parsed JSON
		/// config with it; an empty class name or a failed test gives Success false with an empty
		/// message. The context is fetched only for a non-null dbId and the returned value is not
		/// kept.
		/// </summary>
		public FileServiceResult TestCloudService(string configInfo, string dbId)
		{
			string className = CloudStorageService.GetCloudStoragePluginClassName(dbId);
			if (!string.IsNullOrEmpty(className))
			{
				if (dbId != null)
				{
					ContextFactory.GetContext(dbId);
				}
				Type pluginType = TypesContainer.GetOrRegister(className);
				AbstractCloudStorageServicePlugin plugin = (AbstractCloudStorageServicePlugin)Activator.CreateInstance(pluginType);
				if (plugin.TestConnect(JSONArray.Parse(configInfo)))
				{
					return new FileServiceResult { Success = true, Message = string.Empty };
				}
			}
			return new FileServiceResult { Success = false, Message = string.Empty };
		}

		/// <summary>
		/// Maps an extension to a storage folder: .PDF is lowered and stripped of its dot to pdf,
		/// then looked up in Common.PathOfSuffixs; an empty suffix or unknown key gives Other.
		/// </summary>
		private string GetSuffixPath(string suffix)
		{
			if (string.IsNullOrEmpty(suffix))
			{
				return "Other";
			}
			suffix = suffix.ToLower().Substring(1);
			if (!Common.PathOfSuffixs.Keys.Contains(suffix))
			{
				return "Other";
			}
			return Common.PathOfSuffixs[suffix];
		}

		/// <summary>
		/// Turns forward slashes into backslashes and joins with one backslash; D:\Files and
		/// TempSWF/abc/ give D:\Files\TempSWF\abc\.
		/// </summary>
		private string CombineSwfPath(string dirPath, string relativePath)
		{
			return Path.Combine(dirPath + "\\" + relativePath.Replace("/", "\\"));
		}

		/// <summary>
		/// Strips serverDir and switches to forward slashes; D:\Files\Doc\x.pdf under D:\Files
		/// gives /Doc/x.pdf.
		/// </summary>
		private string GetRelativePath(string localFilePath, string serverDir)
		{
			localFilePath = localFilePath.Replace(serverDir, "");
			return localFilePath.Replace("\\", "/");
		}

		/// <summary>
		/// Thumbnail path is &lt;serverDir&gt;\ThumbNail\&lt;id&gt;&lt;extension of the original
		/// name&gt;, creating the folder when needed.
		/// </summary>
		private string GetNailFilePath(string serverDir, KDFile file)
		{
			string nailDirectory = Path.Combine(serverDir, "ThumbNail");
			if (!Directory.Exists(nailDirectory))
			{
				try
				{
					Directory.CreateDirectory(nailDirectory);
				}
				catch (Exception ex)
				{
					throw new KDException("FileService.GetNailFilePath", string.Format(ResManager.LoadKDString("文件服务器下创建路径为“{0}”的目录失败，请确保目录路径的合法性，可先手动在文件服务器下创建该目录，同时为该目录赋予 Network Service 用户的读写权限。", "0022867000007543", SubSystemType.BOS), nailDirectory), ex);
				}
			}
			string extension = Path.GetExtension(file.Name);
			return Path.Combine(nailDirectory, file.ID + extension);
		}

		public CheckFileServiceResult CheckFileService(string dbId, string productversion)
		{
			return new CheckFileServiceHelper().CheckFileService(dbId, productversion);
		}

		/// <summary>
		/// True only when the base directory and swflocation are both set and swflocation is none
		/// of the four status markers, so it names a real SWF folder.
		/// </summary>
		private bool CheckSwfLocationValid(KDFile kFile)
		{
			string swflocation = kFile.swflocation;
			return !ObjectUtils.IsNullOrEmptyOrWhiteSpace(kFile.swfDirPath)
				&& !ObjectUtils.IsNullOrEmptyOrWhiteSpace(swflocation)
				&& !StringUtils.EqualsIgnoreCase(swflocation, "NotSupportFileReview")
				&& !StringUtils.EqualsIgnoreCase(swflocation, "convertError")
				&& !StringUtils.EqualsIgnoreCase(swflocation, "Converting")
				&& !StringUtils.EqualsIgnoreCase(swflocation, "NotConvert");
		}

		/// <summary>
		/// Resolves both paths, so .. segments count, then checks the path starts with the
		/// directory plus a separator, ignoring case. The trailing separator keeps D:\Files\Doc2
		/// from matching D:\Files\Doc, and D:\Files\Doc\..\x resolves to D:\Files\x and fails.
		/// </summary>
		private bool IsPathInDirectory(string path, string directory)
		{
			string fullDirectory = Path.GetFullPath(directory.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar).StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Same marker rules as CheckSwfLocationValid, applied to PreviewFilePath.
		/// </summary>
		private bool CheckPreviewLocationValid(KDFile kFile)
		{
			string previewFilePath = kFile.PreviewFilePath;
			return !ObjectUtils.IsNullOrEmptyOrWhiteSpace(kFile.swfDirPath)
				&& !ObjectUtils.IsNullOrEmptyOrWhiteSpace(previewFilePath)
				&& !StringUtils.EqualsIgnoreCase(previewFilePath, "NotSupportFileReview")
				&& !StringUtils.EqualsIgnoreCase(previewFilePath, "convertError")
				&& !StringUtils.EqualsIgnoreCase(previewFilePath, "Converting")
				&& !StringUtils.EqualsIgnoreCase(previewFilePath, "NotConvert");
		}
	}
}
