/*
 * Exercises FileService against the shared test data center. The tests cover chunked and single
 * uploads, part-wise downloads, store-only uploads and deletes, previews stored without a file
 * row, transfer-record deletion and the cached default storage folder. Each test checks the file
 * on disk, the row read back through KDFileService, or the message returned for bad input. Uploads
 * start a background conversion, so tests that inspect a row wait on TestDataCenter.WaitConverted
 * first. All tests share one database and store, so the folder test restores the default folder
 * row and refreshes the cache in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Xunit;

namespace Kingdee.BOS.FileServer.Web.Tests
{
	public class FileTests
	{
		private readonly FileService _service = new FileService();

		private readonly string _dbId = TestDataCenter.DbId;

		private readonly string _store = TestDataCenter.Store;

		[Fact]
		public void FileUploadedInTwoPartsComesBackWhole()
		{
			// The first call passes null in the file id position and false as the flag; the
			// returned FileId goes into the second call with true. The two chunks then form one
			// file of 6 + 5 = 11 bytes.
			FileUploadResult first = _service.Upload("a.zip", null, _dbId, false, TestDataCenter.Content("hello "));
			FileUploadResult last = _service.Upload2Attachment("a.zip", first.FileId, _dbId, true, TestDataCenter.Content("world"));
			Assert.True(last.Success);
			KDFile file = TestDataCenter.WaitConverted(first.FileId);
			// zip is not in Common.PathOfSuffixs, so the expected path is store/Other/<current
			// year>/<FileId>.zip. Backslashes are turned into slashes to match Path.Combine under
			// Mono.
			Assert.Equal(Path.Combine(_store, "Other", DateTime.Now.ToString("yyyy"), first.FileId + ".zip"), file.Location.Replace('\\', '/'));
			Assert.True(file.IsCompleted);
			Assert.Equal(11, file.FileSize);
			// A suffix with no preview conversion ends with this marker in swflocation and an
			// empty thumbnail id.
			Assert.Equal("NotSupportFileReview", file.swflocation);
			Assert.Empty(file.ThumbnailId);
			// The stored bytes come back as "hello world", so both parts were joined in order.
			Assert.Equal("hello world", Encoding.UTF8.GetString(_service.ImagePreview(first.FileId, _dbId)));
		}

		[Fact]
		public void FileOver4MBComesBackInTwoParts()
		{
			// 5,000,000 bytes cycling through 0 to 255. This is more than 4,194,304 (4 MB), so the
			// file cannot come back in one part.
			byte[] content = Enumerable.Range(0, 5000000).Select(i => (byte)i).ToArray();
			string fileId = _service.Upload2Attachment2("big.bin", null, _dbId, true, new MemoryStream(content), "1").FileId;
			// The third argument is the start offset. The last argument "0" asks for the stored
			// file, while PreviewTests uses "1" for a thumbnail.
			FileDownloadResult first = _service.GetFileByPart(fileId, _dbId, 0, "0");
			Assert.False(first.IsLast);
			// The first part's StartIndex is where the second read begins.
			FileDownloadResult second = _service.GetFileByPart(fileId, _dbId, first.StartIndex, "0");
			Assert.True(second.IsLast);
			// The decoded parts concatenated must equal the original exactly, so no byte is lost
			// or repeated at the boundary.
			Assert.Equal(content, Convert.FromBase64String(first.FilePart).Concat(Convert.FromBase64String(second.FilePart)));
		}

		[Fact]
		public void EmptyOrUnknownFileIdIsAnswered()
		{
			// Empty and unknown ids both give null content rather than an error result.
			Assert.Null(_service.FileContent("", _dbId));
			Assert.Null(_service.FileContent("unknown", _dbId));
			FileDownloadResult part = _service.GetFileByPart("", _dbId, 0, "0");
			Assert.False(part.Success);
			Assert.Contains("传入参数FileId值为空。", part.Message);
			// Delete answers an empty id with "file information incorrect" and an id with no row
			// with "file not found".
			Assert.Equal("文件信息不正确。", _service.Delete("", _dbId).Message);
			Assert.Equal("找不到该文件。", _service.Delete("unknown", _dbId).Message);
		}

		[Fact]
		public void UploadOnlyStoresWithoutRowAndDeleteOnlyRemovesIt()
		{
			// UploadOnly writes the file and reports where, but creates no file row, as FindById
			// confirms below.
			FileUploadOnlyResult stored = _service.UploadOnly(_dbId, null, null, "c.pdf", true, false, TestDataCenter.Content("pdf"));
			Assert.True(File.Exists(stored.Location));
			// RelativePath is /<folder>/<current year>/<FileId>.<suffix> with forward slashes.
			Assert.Equal(string.Format("/PDF/{0}/{1}.pdf", DateTime.Now.ToString("yyyy"), stored.FileId), stored.RelativePath);
			// "1" is the default folder row that TestDataCenter inserts.
			Assert.Equal("1", stored.FileServerDirId);
			Assert.Null(KDFileService.FindById(stored.FileId, _dbId));
			// Passing the stored id and true as the last flag stores the upload as a preview.
			// Location is then the relative folder TempSWF/<id>/, not a full path.
			FileUploadOnlyResult swf = _service.UploadOnly(_dbId, null, stored.FileId, stored.FileId + ".swf", true, true, TestDataCenter.Content("FWS"));
			Assert.Equal(string.Format("TempSWF/{0}/", stored.FileId), swf.Location);
			string swfDir = Path.Combine(_store, "TempSWF", stored.FileId);
			Assert.True(File.Exists(Path.Combine(swfDir, stored.FileId + ".swf")));
			string outside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outside.pdf");
			File.WriteAllText(outside, "x");
			// An id that climbs out of the store with ../ is refused.
			Assert.False(_service.UploadOnly(_dbId, null, "../../../outside", "c.pdf", true, false, TestDataCenter.Content("pdf")).Success);
			// A path outside the store is refused, and the bare TempSWF/ does not remove the whole
			// TempSWF tree; both survivals are checked next.
			Assert.False(_service.DeleteOnly(_dbId, outside, "TempSWF/").Success);
			Assert.True(File.Exists(outside));
			Assert.True(File.Exists(Path.Combine(swfDir, stored.FileId + ".swf")));
			// With the stored path and TempSWF/<id>/, both the file and the whole preview folder
			// are removed.
			Assert.True(_service.DeleteOnly(_dbId, stored.Location, swf.Location).Success);
			Assert.False(File.Exists(stored.Location));
			Assert.False(Directory.Exists(swfDir));
		}

		[Fact]
		public void PreviewsMadeElsewhereAreStoredWithoutRow()
		{
			// The .swf goes under TempSWF/<name without suffix>/, so s1.swf gives the Url
			// TempSWF/s1/.
			FileUploadResult swf = _service.UploadSwfFile("s1.swf", null, _dbId, true, TestDataCenter.Content("FWS"), "1");
			Assert.Equal("TempSWF/s1/", swf.Url);
			Assert.True(File.Exists(Path.Combine(_store, "TempSWF", "s1", "s1.swf")));
			FileUploadResult preview = _service.UploadPreviewFile("p1.pdf", null, _dbId, true, TestDataCenter.Content("%PDF"), "1");
			// Preview uploads keep their own name under PreviewFiles, and the Url uses a
			// backslash.
			Assert.Equal("PreviewFiles\\p1.pdf", preview.Url);
			Assert.True(File.Exists(Path.Combine(_store, "PreviewFiles", "p1.pdf")));
			Assert.Null(KDFileService.FindById(preview.FileId, _dbId));
		}

		[Fact]
		public void DeleteTransferRecordRemovesRowAndFile()
		{
			string location = Path.Combine(_store, "transfer.bin");
			File.WriteAllText(location, "x");
			// A transfer row pointing at a real file is inserted directly through SQL, with
			// FLOCATION holding the absolute path that deletion must remove.
			TestDataCenter.Sql(string.Format("INSERT INTO T_BAS_FILETRANSFER (FID, FNAME, FSUFFIX, FLOCATION, FFILESERVERDIRID) VALUES ('t1', 'transfer.bin', '.bin', '{0}', 1)", location));
			Assert.True(_service.DeleteTransferRecord("t1", _dbId).Success);
			Assert.False(File.Exists(location));
			Assert.Null(KDFileService.GetTransferRecord(TestDataCenter.Ctx, "t1"));
		}

		[Fact]
		public void DefaultFolderIsReadAgainOnlyWhenCacheIsUpdated()
		{
			string other = Path.Combine(_store, "other");
			// Refreshing first makes the cache hold folder 1 before the table is changed under it.
			_service.UpdateFileServerInfoCache(_dbId);
			// Folder 1 is marked unused and folder 2 becomes the only used folder, but the cache
			// is not refreshed yet.
			TestDataCenter.Sql(string.Format("UPDATE T_BAS_FILESERVERDIR SET FISUSED = 0; INSERT INTO T_BAS_FILESERVERDIR VALUES (2, 1, '{0}', 1)", other));
			try
			{
				string cached = _service.Upload("d.zip", null, _dbId, true, TestDataCenter.Content("d")).FileId;
				// The upload still lands in the old store, so the default folder is taken from the
				// cache.
				Assert.StartsWith(Path.Combine(_store, "Other"), KDFileService.FindById(cached, _dbId).Location);
				Assert.True(_service.UpdateFileServerInfoCache(_dbId).Success);
				// After the refresh the same upload lands under folder 2.
				string moved = _service.Upload("d.zip", null, _dbId, true, TestDataCenter.Content("d")).FileId;
				Assert.StartsWith(Path.Combine(other, "Other"), KDFileService.FindById(moved, _dbId).Location);
				// With no used folder at all, refreshed uploads answer with a request to set a
				// default server address, and CheckFileService fails.
				TestDataCenter.Sql("UPDATE T_BAS_FILESERVERDIR SET FISUSED = 0");
				_service.UpdateFileServerInfoCache(_dbId);
				Assert.Equal("请把文件服务器地址设置为默认状态", _service.Upload("d.zip", null, _dbId, true, TestDataCenter.Content("d")).Message);
				Assert.Equal("请把文件服务器地址设置为默认状态", _service.Upload2Attachment("d.zip", null, _dbId, true, TestDataCenter.Content("d")).Message);
				Assert.False(_service.CheckFileService(_dbId, null).Success);
			}
			finally
			{
				// Restores folder 1 as the only used folder and refreshes the cache, so later
				// tests see the original store even after a failed assertion.
				TestDataCenter.Sql("DELETE FROM T_BAS_FILESERVERDIR WHERE FID = 2; UPDATE T_BAS_FILESERVERDIR SET FISUSED = 1");
				_service.UpdateFileServerInfoCache(_dbId);
			}
		}
	}
}
