/*
 * Gives every test one shared SQLite data center and store. The static constructor wipes the
 * previous test.db and store, so each run starts empty before the schema and folder row 1 are
 * created. WaitConverted polls a file row until its background conversion leaves the Converting
 * state. Parallel tests are switched off for the assembly because all of them use this one
 * database and folder. ProgramTests starts the built executable under mono and calls its Test
 * endpoint over HTTP.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Kingdee.BOS.FileServer.App.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kingdee.BOS.FileServer.Web.Tests
{
	/// <summary>
	/// 测试自建的数据中心“test”（tests/App.config）：数据库由 db/FileServer.sql 建于测试目录，默认存储目录为其下的 store
	/// </summary>
	public static class TestDataCenter
	{
		public static readonly string DbId = "test";

		/// <summary>
		/// Four levels up from the test output folder, where db/ and src/ are expected.
		/// </summary>
		public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

		public static readonly string Store = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "store");

		public static readonly Context Ctx = new Context { DBId = DbId };

		static TestDataCenter()
		{
			// File.Delete does nothing when test.db is absent, so a first run also works.
			File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.db"));
			if (Directory.Exists(Store))
			{
				Directory.Delete(Store, true);
			}
			Directory.CreateDirectory(Store);
			Sql(File.ReadAllText(Path.Combine(RepoRoot, "db", "FileServer.sql")));
			// Folder row 1 marked used is the default that FileTests expect as FileServerDirId
			// "1".
			Sql(string.Format("INSERT INTO T_BAS_FILESERVERDIR (FID, FFILESERVERID, FDIR, FISUSED) VALUES (1, 1, '{0}', 1)", Store));
		}

		public static SqliteConnection Open()
		{
			// Each call opens a new connection that the caller must dispose.
			SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.db"));
			connection.Open();
			return connection;
		}

		public static void Sql(string sql)
		{
			using (SqliteConnection connection = Open())
			{
				new SqliteCommand(sql, connection).ExecuteNonQuery();
			}
		}

		public static Stream Content(string text)
		{
			return new MemoryStream(Encoding.UTF8.GetBytes(text));
		}

		public static string Text(FileDownloadResult result)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(result.FilePart));
		}

		/// <summary>
		/// 等上传后的后台转换写回文件记录
		/// </summary>
		public static KDFile WaitConverted(string fileId)
		{
			// 1200 polls 100 ms apart give up after about two minutes.
			for (int i = 0; i < 1200; i++)
			{
				KDFile file = KDFileService.FindById(fileId, DbId);
				if (file.swflocation != "Converting")
				{
					return file;
				}
				Thread.Sleep(100);
			}
			throw new TimeoutException(fileId);
		}
	}

	public class ProgramTests
	{
		[Fact]
		public void StartedProgramAnswersTestOverHttp()
		{
			// Runs the Debug net48 build from the repository root, so it must be built first;
			// stdout is redirected to read the startup line.
			ProcessStartInfo startInfo = new ProcessStartInfo("mono", "src/bin/Debug/net48/Kingdee.BOS.FileServer.Web.exe") { WorkingDirectory = TestDataCenter.RepoRoot, UseShellExecute = false, RedirectStandardOutput = true };
			// MONO_IOMAP=all makes Mono accept backslashes and case differences in paths.
			startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process process = Process.Start(startInfo))
			{
				try
				{
					Assert.StartsWith("FileService listening on", process.StandardOutput.ReadLine());
					// The Test endpoint on port 8090 must answer with this exact JSON.
					Assert.Equal("{\"Message\":\"\",\"Success\":true}", new WebClient().DownloadString("http://127.0.0.1:8090/FileService/Test"));
				}
				finally
				{
					// Killing the process in finally means a failed assertion leaves no server
					// holding the port.
					process.Kill();
				}
			}
		}
	}
}
