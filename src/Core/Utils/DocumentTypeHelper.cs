/*
 * Decides whether a document type gets a preview, and which extension the preview file uses.
 */
using Kingdee.BOS.FileConvert.Core;
using Kingdee.BOS.FileServer.Core.Object.Enum;

namespace Kingdee.BOS.FileServer.Core.Utils
{
	public static class DocumentTypeHelper
	{
		/// <summary>
		/// Word、Excel、PPT、PDF、文本可预览
		/// </summary>
		public static bool NeedConvertToPreviewFile(Context ctx, DocumentType documentType)
		{
			return documentType != DocumentType.Image && documentType != DocumentType.Other;
		}

		public static string GetPreviewFileExtension(string suffix)
		{
			// Only text maps to .txt; every other type, including Image and Other, gets .pdf.
			return DocumentConvertHelper.GetDocumentType(suffix) == DocumentType.Txt ? ".txt" : ".pdf";
		}
	}
}
