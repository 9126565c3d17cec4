/*
 * Reads and writes a data center's file, thumbnail, transfer and cloud-storage records in the
 * SQLite database named by that data center's connection string. Every public method goes through
 * Query or Execute. Each call validates the dbId through ContextFactory, opens a new connection,
 * binds values as @p0, @p1 and so on in argument order, and closes the connection before
 * returning. The data center's in-use storage directory row is cached per dbId. Save stamps new
 * files from that cache, and UpdateFileServerInfoCache must be called before a changed row is
 * seen. No transaction spans calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.Util;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.FileServer.App.Core
{
	/// <summary>
	/// 数据中心的文件记录，存于该数据中心的 SQLite 数据库（表结构见 db/FileServer.sql）
	/// </summary>
	public static class KDFileService
	{
		/// <summary>
		/// {0} is the file table (T_BAS_FILE or T_BAS_FILETRANSFER), and {1} is a WHERE clause that
		/// must refer to that table through alias F. The LEFT JOIN keeps files whose directory row
		/// is missing, with FDIR null.
		/// </summary>
		private const string SelectFileSql = "SELECT F.*, D.FDIR FROM {0} F LEFT JOIN T_BAS_FILESERVERDIR D ON D.FID = F.FFILESERVERDIRID WHERE {1}";

		/// <summary>
		/// 各数据中心默认存储目录的缓存：FID、FFILESERVERID、FDIR
		/// </summary>
		private static readonly ConcurrentDictionary<string, object[]> FileServerDirs = new ConcurrentDictionary<string, object[]>(StringComparer.InvariantCultureIgnoreCase);

		public static string GetUsedFileServerID(string dbId)
		{
			return ObjectUtils.GetString(GetFileServerDir(dbId)[1]);
		}

		public static string GetFileServerDirInfo(string dbId)
		{
			return ObjectUtils.GetString(GetFileServerDir(dbId)[2]);
		}

		public static int GetFileServerDirId(string dbId)
		{
			return Convert.ToInt32(GetFileServerDir(dbId)[0]);
		}

		public static void UpdateFileServerInfoCache(string dbId)
		{
			// Replaces the cached entry with a fresh read. Nothing else in this class replaces or
			// removes entries, so otherwise a changed directory row stays unseen.
			FileServerDirs[dbId] = ReadFileServerDir(dbId);
		}

		private static object[] GetFileServerDir(string dbId)
		{
			// The first request for a dbId reads the database, and later requests return the
			// cached row. Under concurrency GetOrAdd may run the read more than once, but only one
			// result is kept.
			return FileServerDirs.GetOrAdd(dbId, ReadFileServerDir);
		}

		private static object[] ReadFileServerDir(string dbId)
		{
			// Takes the first row flagged FISUSED = 1. When there is none, it returns {0, empty,
			// empty}, which is cached like a real row. GetFileServerDirId then yields 0 and
			// GetFileServerDirInfo an empty string until the cache is refreshed.
			return Query(dbId, "SELECT FID, FFILESERVERID, FDIR FROM T_BAS_FILESERVERDIR WHERE FISUSED = 1", r => new object[] { r["FID"], r["FFILESERVERID"], r["FDIR"] }).FirstOrDefault() ?? new object[] { 0, string.Empty, string.Empty };
		}

		public static void Save(KDFile file, string dbId)
		{
			// Sets the directory id and local creation time on the caller's object before the
			// insert, so the object matches the stored row.
			file.FileServerDirId = GetFileServerDirId(dbId).ToString();
			file.CreateTime = DateTime.Now;
			// Values follow the order @p0 to @p14, so adding or removing a column means shifting
			// every later value.
			Execute(dbId, "INSERT INTO T_BAS_FILE (FID, FNAME, FSUFFIX, FFILESIZE, FLOCATION, FRELATIVEPATH, FISCOMPLETED, FFILESERVERID, FFILESERVERDIRID, FSWFLOCATION, FSWFCOUNT, FPREVIEWFILEPATH, FTHUMBNAILID, FFILESTORAGE, FCREATETIME) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14)",
				file.ID, file.Name, file.suffix, file.FileSize, file.Location, file.RelativePath, file.IsCompleted, file.FileServerId, file.FileServerDirId, file.swflocation, file.SwfCount, file.PreviewFilePath, file.ThumbnailId, file.FileStorage, file.CreateTime);
		}

		public static void Update(KDFile file, string dbId)
		{
			// @p0 is the ID, @p1 the size and @p2 the completion flag, matching the argument
			// order.
			Execute(dbId, "UPDATE T_BAS_FILE SET FFILESIZE = @p1, FISCOMPLETED = @p2 WHERE FID = @p0", file.ID, file.FileSize, file.IsCompleted);
		}

		public static void Delete(KDFile file, string dbId)
		{
			if (file != null)
			{
				Execute(dbId, "DELETE FROM T_BAS_FILE WHERE FID = @p0", file.ID);
			}
		}

		public static KDFile FindById(string fileId, string dbId)
		{
			return QueryFiles(dbId, "T_BAS_FILE", "F.FID = @p0", fileId).FirstOrDefault();
		}

		public static KDFile GetKDFileById(string fileId, string dbId)
		{
			return FindById(fileId, dbId);
		}

		/// <summary>
		/// 写入转换结果：SWF 位置与个数，以及转换时设置的预览文件路径和缩略图
		/// </summary>
		public static void UpdateSwfLocation(KDFile file, string dbId, string swflocation, int swfCount)
		{
			// Besides the SWF values passed in, this also writes the file object's current
			// PreviewFilePath and ThumbnailId, so those must be set first.
			Execute(dbId, "UPDATE T_BAS_FILE SET FSWFLOCATION = @p1, FSWFCOUNT = @p2, FPREVIEWFILEPATH = @p3, FTHUMBNAILID = @p4 WHERE FID = @p0", file.ID, swflocation, swfCount, file.PreviewFilePath, file.ThumbnailId);
		}

		public static void SaveNailInfo(Context ctx, NailFileInfo info)
		{
			Execute(ctx.DBId, "INSERT INTO T_BAS_FILETHUMBNAIL (FID, FLOCATION, FMASTERWIDTH, FMASTERHEIGHT, FSIZEARG) VALUES (@p0, @p1, @p2, @p3, @p4)", info.ThumbnailId, info.ThumbnailLocation, info.MasterWidth, info.MasterHeight, info.ThumbnailSizeArg);
		}

		public static NailFileInfo GetNailFileInfoById(Context ctx, string id)
		{
			return Query(ctx.DBId, "SELECT * FROM T_BAS_FILETHUMBNAIL WHERE FID = @p0", r => new NailFileInfo
			{
				ThumbnailId = ObjectUtils.GetString(r["FID"]),
				ThumbnailLocation = ObjectUtils.GetString(r["FLOCATION"]),
				MasterWidth = Convert.ToInt32(r["FMASTERWIDTH"]),
				MasterHeight = Convert.ToInt32(r["FMASTERHEIGHT"]),
				ThumbnailSizeArg = ObjectUtils.GetString(r["FSIZEARG"])
			}, id).FirstOrDefault();
		}

		public static void DeleteNailInfo(Context ctx, string id)
		{
			Execute(ctx.DBId, "DELETE FROM T_BAS_FILETHUMBNAIL WHERE FID = @p0", id);
		}

		public static void UpdateFileNailNumber(Context ctx, string fileId, string thumbnailId)
		{
			Execute(ctx.DBId, "UPDATE T_BAS_FILE SET FTHUMBNAILID = @p1 WHERE FID = @p0", fileId, thumbnailId);
		}

		public static KDFile GetTransferRecord(Context ctx, string fId)
		{
			// Transfer records use the same column mapping as files, so T_BAS_FILETRANSFER must
			// have every column QueryFiles reads.
			return QueryFiles(ctx.DBId, "T_BAS_FILETRANSFER", "F.FID = @p0", fId).FirstOrDefault();
		}

		public static void DeleteTransferRecord(Context ctx, string fId)
		{
			Execute(ctx.DBId, "DELETE FROM T_BAS_FILETRANSFER WHERE FID = @p0", fId);
		}

		public static List<int> GetAwsConfigIdList(Context ctx)
		{
			return Query(ctx.DBId, "SELECT FID FROM T_BAS_CLOUDSTORAGE WHERE FTYPE = 'AWS'", r => Convert.ToInt32(r["FID"]));
		}

		public static List<KDFile> GetAwsFileInfoList(Context ctx, List<int> configIds)
		{
			// The integer ids are joined straight into the IN list; for example, [3, 7] gives
			// "F.FCONFIGID IN (3,7)". Only rows with a non-zero FFILESTORAGE are returned.
			return QueryFiles(ctx.DBId, "T_BAS_FILE", string.Format("F.FFILESTORAGE <> 0 AND F.FCONFIGID IN ({0})", string.Join(",", configIds)));
		}

		public static void UpdateMappingInfo(Context ctx, List<KDFile> files)
		{
			// Each file gets its own Execute call and connection, so an exception partway through
			// leaves the earlier files already updated.
			foreach (KDFile file in files)
			{
				Execute(ctx.DBId, "UPDATE T_BAS_FILE SET FFILESERVERDIRID = @p1, FLOCATION = @p2, FRELATIVEPATH = @p3, FSWFLOCATION = @p4, FFILESTORAGE = @p5, FFILESERVERID = @p6, FPREVIEWFILEPATH = @p7 WHERE FID = @p0",
					file.ID, file.FileServerDirId, file.Location, file.RelativePath, file.swflocation, file.FileStorage, file.FileServerId, file.PreviewFilePath);
			}
		}

		private static List<KDFile> QueryFiles(string dbId, string table, string where, params object[] values)
		{
			// The dbid field comes from the argument, not a column. The joined FDIR fills both
			// swfDirPath and ThumbNailPath.
			return Query(dbId, string.Format(SelectFileSql, table, where), r => new KDFile
			{
				ID = ObjectUtils.GetString(r["FID"]),
				Name = ObjectUtils.GetString(r["FNAME"]),
				suffix = ObjectUtils.GetString(r["FSUFFIX"]),
				FileSize = Convert.ToInt64(r["FFILESIZE"]),
				Location = ObjectUtils.GetString(r["FLOCATION"]),
				RelativePath = ObjectUtils.GetString(r["FRELATIVEPATH"]),
				IsCompleted = Convert.ToBoolean(r["FISCOMPLETED"]),
				dbid = dbId,
				FileServerId = Convert.ToInt32(r["FFILESERVERID"]),
				FileServerDirId = ObjectUtils.GetString(r["FFILESERVERDIRID"]),
				swfDirPath = ObjectUtils.GetString(r["FDIR"]),
				swflocation = ObjectUtils.GetString(r["FSWFLOCATION"]),
				SwfCount = Convert.ToInt32(r["FSWFCOUNT"]),
				PreviewFilePath = ObjectUtils.GetString(r["FPREVIEWFILEPATH"]),
				ThumbnailId = ObjectUtils.GetString(r["FTHUMBNAILID"]),
				ThumbNailPath = ObjectUtils.GetString(r["FDIR"]),
				FileStorage = Convert.ToInt32(r["FFILESTORAGE"]),
				CreateTime = Convert.ToDateTime(r["FCREATETIME"])
			}, values);
		}

		private static List<T> Query<T>(string dbId, string sql, Func<IDataRecord, T> read, params object[] values)
		{
			// Rows are collected into a list while the reader is open, so callers such as FindById
			// apply FirstOrDefault after the connection has closed.
			List<T> list = new List<T>();
			using (SqliteConnection connection = Open(dbId))
			using (SqliteCommand command = CreateCommand(connection, sql, values))
			using (SqliteDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					list.Add(read(reader));
				}
			}
			return list;
		}

		private static void Execute(string dbId, string sql, params object[] values)
		{
			using (SqliteConnection connection = Open(dbId))
			using (SqliteCommand command = CreateCommand(connection, sql, values))
			{
				command.ExecuteNonQuery();
			}
		}

		private static SqliteConnection Open(string dbId)
		{
			// This call only validates. It throws KDException for a blank dbId or one without a
			// connection string, before the indexer below is used.
			ContextFactory.GetContext(dbId);
			SqliteConnection connection = new SqliteConnection(ConfigurationManager.ConnectionStrings[dbId].ConnectionString);
			connection.Open();
			return connection;
		}

		private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, object[] values)
		{
			SqliteCommand command = new SqliteCommand(sql, connection);
			for (int i = 0; i < values.Length; i++)
			{
				// Parameters are named by position, @p0 for values[0] and so on. A null value
				// becomes DBNull.Value, so SQLite stores NULL.
				command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
			}
			return command;
		}
	}
}
