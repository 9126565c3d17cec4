/*
 * Seven document kinds; Other has no folder in the suffix table.
 */
namespace Kingdee.BOS.FileServer.Core.Object.Enum
{
	public enum DocumentType
	{
		Word,
		Excel,
		PPT,
		PDF,
		Txt,
		Image,
		Other
	}
}
