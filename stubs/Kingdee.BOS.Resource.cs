// Stand-in for the Kingdee BOS platform's ResManager, which can't be had here: answers the text it is given.
namespace Kingdee.BOS.Resource
{
	public enum SubSystemType
	{
		BOS
	}

	public static class ResManager
	{
		public static string LoadKDString(string text, string id, SubSystemType subSystem)
		{
			return text;
		}
	}
}
