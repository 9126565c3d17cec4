/*
 * Converts a source file into a target path and returns success.
 */
namespace Kingdee.BOS.FileConvert.Core
{
	public interface IPDFConverter
	{
		bool Convert(string source, string target);
	}
}
