/*
 * Declares the file server's WCF REST operations, all returning JSON. Upload operations receive
 * the file body as the raw request Stream, the only body parameter WCF permits, so all their other
 * arguments must appear in the UriTemplate query string. WebGet operations declare no UriTemplate,
 * so WCF exposes each one under its method name and binds every parameter from the query string by
 * name. Several uploads come in pairs, where one variant also carries fileserverId.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using Kingdee.BOS.FileServer.Core.Object;

namespace Kingdee.BOS.FileServer.Core
{
	/// <summary>
	/// 文件服务的 REST 契约：带 Stream 的方法以 POST 传文件内容，其余参数在查询串中；其他方法为 GET。
	/// </summary>
	[ServiceContract]
	public interface IFileServiceJSON
	{
		/// <summary>
		/// Parameter names must match the UriTemplate variable names, so renaming fileId, dbId or
		/// fileserverId in only one place breaks binding.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "Upload2?filename={filename}&fileId={fileId}&dbId={dbId}&last={last}&fileserverId={fileserverId}")]
		FileUploadResult Upload2(string filename, string fileId, string dbId, bool last, Stream stream, string fileserverId);

		[OperationContract]
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "Upload?filename={filename}&fileId={fileId}&dbId={dbId}&last={last}")]
		FileUploadResult Upload(string filename, string fileId, string dbId, bool last, Stream stream);

		[OperationContract]
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "Upload2Attachment2?filename={filename}&fileId={fileId}&dbId={dbId}&last={last}&fileserverId={fileserverId}")]
		FileUploadResult Upload2Attachment2(string filename, string fileId, string dbId, bool last, Stream stream, string fileserverId);

		[OperationContract]
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "Upload2Attachment?filename={filename}&fileId={fileId}&dbId={dbId}&last={last}")]
		FileUploadResult Upload2Attachment(string filename, string fileId, string dbId, bool last, Stream stream);

		/// <summary>
		/// Returns FileUploadOnlyResult, which reports the storage location (FileServerDirId,
		/// Location, RelativePath) instead of a URL or size.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "UploadOnly?dbId={dbId}&newFileId={newFileId}&oldFileId={oldFileId}&filename={filename}&last={last}&isSwfFile={isSwfFile}")]
		FileUploadOnlyResult UploadOnly(string dbId, string newFileId, string oldFileId, string filename, bool last, bool isSwfFile, Stream stream);

		/// <summary>
		/// convertType is bound as an int, so a non-numeric value fails binding before the
		/// operation runs.
		/// </summary>
		[OperationContract]
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "UploadImage2?filename={filename}&fileId={fileId}&dbId={dbId}&last={last}&nailsize={nailsize}&fileserverId={fileserverId}&convertType={convertType}")]
		FileUploadResult UploadImage2(string filename, string fileId, string dbId, bool last, string nailsize, Stream stream, string fileserverId, int convertType);

		[OperationContract]
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "UploadImage?filename={filename}&fileId={fileId}&dbId={dbId}&last={last}&nailsize={nailsize}")]
		FileUploadResult UploadImage(string filename, string fileId, string dbId, bool last, string nailsize, Stream stream);

		[OperationContract]
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "UploadSwfFile?filename={filename}&fileId={fileId}&dbId={dbId}&last={last}&fileserverId={fileserverId}")]
		FileUploadResult UploadSwfFile(string filename, string fileId, string dbId, bool last, Stream stream, string fileserverId);

		[OperationContract]
		[WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "UploadPreviewFile?filename={filename}&fileId={fileId}&dbId={dbId}&last={last}&fileserverId={fileserverId}")]
		FileUploadResult UploadPreviewFile(string filename, string fileId, string dbId, bool last, Stream stream, string fileserverId);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		DeleteResult Delete(string fileId, string dbId);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		DeleteResult DeleteTransferRecord(string fId, string dbId);

		/// <summary>
		/// Addresses stored files by location and swflocation rather than by a file record id.
		/// </summary>
		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		DeleteResult DeleteOnly(string dbId, string location, string swflocation);

		/// <summary>
		/// A byte[] result in JSON format is serialized as an array of numbers, not base64, so the
		/// response is several times larger than the file.
		/// </summary>
		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		byte[] ImagePreview(string fileId, string dbId);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		byte[] FileContent(string fileId, string dbId);

		/// <summary>
		/// startIndex is a long here but an int on the SWF and preview reads below, where values
		/// above 2,147,483,647 fail binding.
		/// </summary>
		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		FileDownloadResult GetFileByPart(string fileId, string dbId, long startIndex, string nail);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		FileDownloadResult GetSwfFileById(string fileId, string dbId, int startIndex);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		FileDownloadResult GetPreviewFileById(string fileId, string dbId, int startIndex);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		FileServiceResult OnlineFileMapping(string dbId, string onlineFileDir);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		FileServiceResult AbortOnlineFileMapping(string dbId);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		QueryMapInfoResult QueryMappingProgress(string dbId);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		FileServiceResult UpdateFileServerInfoCache(string dbId);

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		FileServiceResult ClearCloudStorageCache();

		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		FileServiceResult Test();

		/// <summary>
		/// configInfo travels in the query string, so all of it is subject to URL encoding and URL
		/// length limits.
		/// </summary>
		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		FileServiceResult TestCloudService(string configInfo, string dbId);

		/// <summary>
		/// CheckFileServiceResult adds a Version field to Success and Message.
		/// </summary>
		[OperationContract]
		[WebGet(ResponseFormat = WebMessageFormat.Json)]
		CheckFileServiceResult CheckFileService(string dbId, string productversion);
	}
}
