/*
 * Checks the preview and thumbnail work that runs after upload. A text file gets one SWF page
 * under TempSWF, and a PNG gets a thumbnail bounded by the requested size. With convert type 1,
 * UploadImage2 converts or copies into PreviewFiles, while type 2 makes nothing. Each test waits
 * with WaitConverted before reading the row, then checks the preview download and that Delete
 * removes the row, preview folder, thumbnail and preview file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Xunit;

namespace Kingdee.BOS.FileServer.Web.Tests
{
	public class PreviewTests
	{
		private readonly FileService _service = new FileService();

		private readonly string _dbId = TestDataCenter.DbId;

		private readonly string _store = TestDataCenter.Store;

		[Fact]
		public void TextIsConvertedToSwfThatDeleteRemoves()
		{
			string fileId = _service.Upload("note.txt", null, _dbId, true, TestDataCenter.Content("hello")).FileId;
			KDFile file = TestDataCenter.WaitConverted(fileId);
			Assert.Equal(string.Format("TempSWF/{0}/", fileId), file.swflocation);
			Assert.Equal(1, file.SwfCount);
			// The TempPDF work folder for this id is gone once conversion ends.
			Assert.False(Directory.Exists(Path.Combine(_store, "TempPDF", fileId)));
			// Page index 0 gives the first page, named <id>.swf. FWS is the signature of an
			// uncompressed SWF.
			FileDownloadResult swf = _service.GetSwfFileById(fileId, _dbId, 0);
			Assert.Equal(fileId + ".swf", swf.FileName);
			Assert.StartsWith("FWS", TestDataCenter.Text(swf));
			// With "1" and no thumbnail, the stored text itself comes back.
			Assert.Equal("hello", TestDataCenter.Text(_service.GetFileByPart(fileId, _dbId, 0, "1")));
			Assert.True(_service.Delete(fileId, _dbId).Success);
			Assert.False(Directory.Exists(Path.Combine(_store, "TempSWF", fileId)));
			Assert.Null(KDFileService.FindById(fileId, _dbId));
		}

		[Fact]
		public void PictureGetsThumbnailWithinNailsize()
		{
			MemoryStream png = new MemoryStream();
			// A 200 by 100 picture with size argument 50*50. Keeping the 2:1 ratio, the longer
			// side becomes 50 and the other 100 × 50 / 200 = 25.
			new Bitmap(200, 100).Save(png, ImageFormat.Png);
			png.Position = 0;
			string fileId = _service.UploadImage("pic.png", null, _dbId, true, "50*50", png).FileId;
			KDFile file = TestDataCenter.WaitConverted(fileId);
			Assert.Equal("NotSupportFileReview", file.swflocation);
			NailFileInfo nail = KDFileService.GetNailFileInfoById(TestDataCenter.Ctx, file.ThumbnailId);
			Assert.Equal(200, nail.MasterWidth);
			using (Image image = Image.FromFile(nail.ThumbnailLocation))
			{
				Assert.Equal(new Size(50, 25), image.Size);
				Assert.Equal(ImageFormat.Png, image.RawFormat);
			}
			// With "1", GetFileByPart returns the thumbnail bytes rather than the picture.
			Assert.Equal(File.ReadAllBytes(nail.ThumbnailLocation), Convert.FromBase64String(_service.GetFileByPart(fileId, _dbId, 0, "1").FilePart));
			File.Delete(nail.ThumbnailLocation);
			// Once the thumbnail file is gone, the next request makes a new one with a new id and
			// the size argument 100*100 instead of the uploaded 50*50.
			_service.GetFileByPart(fileId, _dbId, 0, "1");
			string remadeId = KDFileService.FindById(fileId, _dbId).ThumbnailId;
			NailFileInfo remade = KDFileService.GetNailFileInfoById(TestDataCenter.Ctx, remadeId);
			Assert.Equal("100*100", remade.ThumbnailSizeArg);
			Assert.True(File.Exists(remade.ThumbnailLocation));
			Assert.True(_service.Delete(fileId, _dbId).Success);
			Assert.False(File.Exists(remade.ThumbnailLocation));
			Assert.Null(KDFileService.GetNailFileInfoById(TestDataCenter.Ctx, remadeId));
			// Bytes that are not a picture get no thumbnail id, and a thumbnail request falls back
			// to the stored content.
			string unreadableId = _service.UploadImage("bad.png", null, _dbId, true, "50*50", TestDataCenter.Content("not a picture")).FileId;
			Assert.Empty(TestDataCenter.WaitConverted(unreadableId).ThumbnailId);
			Assert.Equal("not a picture", TestDataCenter.Text(_service.GetFileByPart(unreadableId, _dbId, 0, "1")));
		}

		[Fact]
		public void ConvertType1MakesPreviewFileAndOthersNothing()
		{
			// The last argument is the convert type. With 1, rtf is converted to a PDF, while txt
			// is copied keeping its suffix.
			string rtfId = _service.UploadImage2("memo.rtf", null, _dbId, true, "", TestDataCenter.Content(@"{\rtf1 memo}"), "1", 1).FileId;
			string txtId = _service.UploadImage2("memo.txt", null, _dbId, true, "", TestDataCenter.Content("memo"), "1", 1).FileId;
			// PreviewFilePath is PreviewFiles\<id> with a backslash, and .pdf for the rtf.
			Assert.Equal(string.Format("PreviewFiles\\{0}.pdf", rtfId), TestDataCenter.WaitConverted(rtfId).PreviewFilePath);
			Assert.StartsWith("%PDF", TestDataCenter.Text(_service.GetPreviewFileById(rtfId, _dbId, 0)));
			Assert.Equal(string.Format("PreviewFiles\\{0}.txt", txtId), TestDataCenter.WaitConverted(txtId).PreviewFilePath);
			FileDownloadResult preview = _service.GetPreviewFileById(txtId, _dbId, 0);
			Assert.Equal(txtId + ".txt", preview.FileName);
			Assert.Equal("memo", TestDataCenter.Text(preview));
			// Type 1 makes no SWF, so the SWF request reports a missing intermediate preview.
			Assert.StartsWith("SWF中间预览文件不存在", _service.GetSwfFileById(txtId, _dbId, 0).Message);
			Assert.True(_service.Delete(txtId, _dbId).Success);
			Assert.False(File.Exists(Path.Combine(_store, "PreviewFiles", txtId + ".txt")));
			// Type 2 leaves the marker NotConvert, and a preview request answers with a failure
			// message.
			string otherId = _service.UploadImage2("other.txt", null, _dbId, true, "", TestDataCenter.Content("x"), "1", 2).FileId;
			Assert.Equal("NotConvert", KDFileService.FindById(otherId, _dbId).PreviewFilePath);
			Assert.StartsWith("预览失败", _service.GetPreviewFileById(otherId, _dbId, 0).Message);
		}
	}
}
