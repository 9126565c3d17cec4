/*
 * Drives online-attachment mapping and the service probes. Mapping copies files recorded as
 * cloud-stored from a local folder into the store. WaitMapped polls QueryMappingProgress every 100
 * ms up to 600 times, about a minute, until IsFinished, and throws TimeoutException otherwise. The
 * mapping test holds an exclusive SQLite lock while starting a run, trying a second start and
 * aborting, so the abort is seen before the run ends. A second run then maps what remains.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Mono.Data.Sqlite;
using Xunit;

namespace Kingdee.BOS.FileServer.Web.Tests
{
	public class MappingTests
	{
		private readonly FileService _service = new FileService();

		private readonly string _dbId = TestDataCenter.DbId;

		private readonly string _store = TestDataCenter.Store;

		private QueryMapInfoResult WaitMapped(List<string> logMessages)
		{
			for (int i = 0; i < 600; i++)
			{
				QueryMapInfoResult progress = _service.QueryMappingProgress(_dbId);
				// Log lines from every poll are kept, so later checks can search the whole run.
				logMessages.AddRange(progress.LogMessages);
				if (progress.IsFinished)
				{
					return progress;
				}
				Thread.Sleep(100);
			}
			throw new System.TimeoutException();
		}

		[Fact]
		public void CloudFilesAreMappedFromTheFolder()
		{
			string online = Path.Combine(_store, "online");
			Directory.CreateDirectory(Path.Combine(online, "SwfFiles"));
			File.WriteAllText(Path.Combine(online, "cloud1.pdf"), "one");
			File.WriteAllText(Path.Combine(online, "cloud3.pdf"), "three");
			File.WriteAllText(Path.Combine(online, "SwfFiles", "m3.swf"), "FWS");
			// The three rows have FFILESTORAGE 1 and config 7. m1 has a copy in the folder and m2
			// has none. m3 also has a preview under SwfFiles named <id>.swf.
			TestDataCenter.Sql("INSERT INTO T_BAS_CLOUDSTORAGE VALUES (7, 'AWS'); INSERT INTO T_BAS_FILE (FID, FNAME, FSUFFIX, FLOCATION, FSWFLOCATION, FFILESTORAGE, FCONFIGID, FCREATETIME) VALUES "
				+ "('m1', 'cloud1.pdf', '.pdf', 'bucket/cloud1.pdf', '', 1, 7, '2020-05-01'), ('m2', 'lost.pdf', '.pdf', 'bucket/lost.pdf', '', 1, 7, '2020-05-01'), ('m3', 'cloud3.pdf', '.pdf', 'bucket/cloud3.pdf', 'https://bucket/SwfFiles/m3.swf', 1, 7, '2020-05-01')");
			// A missing mapping folder is refused before any run starts.
			Assert.Equal("映射路径不存在，请确保待迁移文件夹已拷贝至文件服务器。", _service.OnlineFileMapping(_dbId, Path.Combine(_store, "missing")).Message);
			_service.UpdateFileServerInfoCache(_dbId);
			using (SqliteConnection connection = TestDataCenter.Open())
			{
				// BEGIN EXCLUSIVE on another connection blocks the service's database work, so the
				// run just started cannot finish before the abort.
				new SqliteCommand("BEGIN EXCLUSIVE", connection).ExecuteNonQuery();
				Assert.True(_service.OnlineFileMapping(_dbId, online).Success);
				// While a run is active, a second start in the same data center is refused.
				Assert.Equal("当前数据中心已经存在用户在进行线上附件映射，请稍后重试。", _service.OnlineFileMapping(_dbId, online).Message);
				_service.AbortOnlineFileMapping(_dbId);
			}
			List<string> logMessages = new List<string>();
			QueryMapInfoResult aborted = WaitMapped(logMessages);
			// The aborted run counted all 3 rows but handled only one, m1, successfully.
			Assert.Equal(new[] { 3, 1, 1, 0 }, new[] { aborted.Total, aborted.Current, aborted.SuccessCount, aborted.ErrorCount });
			Assert.Contains(logMessages, m => m.Contains("已停止映射"));
			KDFile mapped = KDFileService.FindById("m1", _dbId);
			// After mapping, the row has FileStorage 0 and the content has been copied into the
			// store.
			Assert.Equal(0, mapped.FileStorage);
			Assert.Equal("one", File.ReadAllText(mapped.Location));
			// The year folder comes from the row's FCREATETIME, not the current year.
			Assert.Equal("/PDF/2020/m1.pdf", mapped.RelativePath);
			Assert.True(_service.OnlineFileMapping(_dbId, online).Success);
			QueryMapInfoResult finished = WaitMapped(logMessages);
			// The second run counts only the 2 rows still cloud-stored: m3 succeeds, and m2, with
			// no file in the folder, is logged as an error with its id.
			Assert.Equal(new[] { 2, 1, 1 }, new[] { finished.Total, finished.SuccessCount, finished.ErrorCount });
			Assert.Contains(logMessages, m => m.Contains("m2") && m.Contains("查无物理映射文件"));
			// The SwfFiles preview is moved to TempSWF/<id>/ and swflocation is rewritten to
			// match.
			Assert.Equal("TempSWF/m3/", KDFileService.FindById("m3", _dbId).swflocation);
			Assert.Equal("FWS", TestDataCenter.Text(_service.GetSwfFileById("m3", _dbId, 0)));
		}

		[Fact]
		public void ServiceChecksAnswer()
		{
			// The stub plugin passes when the first item's Bucket names an existing folder. The
			// doubled braces survive string.Format as literal JSON braces.
			Assert.True(_service.TestCloudService(string.Format("[{{\"Bucket\":\"{0}\"}}]", _store), _dbId).Success);
			Assert.False(_service.TestCloudService("[{\"Bucket\":\"/no/such/bucket\"}]", null).Success);
			Assert.True(_service.ClearCloudStorageCache().Success);
			CheckFileServiceResult check = _service.CheckFileService(_dbId, null);
			Assert.True(check.Success);
			// Version is the FileService assembly version. Sending it back succeeds, and a
			// different version fails.
			Assert.Equal(typeof(FileService).Assembly.GetName().Version.ToString(), check.Version);
			Assert.True(_service.CheckFileService(_dbId, check.Version).Success);
			Assert.False(_service.CheckFileService(_dbId, "0.0.0.1").Success);
		}
	}
}
