// Stand-in for the Kingdee BOS platform's JSONArray, which can't be had here: parsed by System.Web.Extensions.
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Kingdee.BOS.JSON
{
	public class JSONArray : List<object>
	{
		public static JSONArray Parse(string text)
		{
			JSONArray array = new JSONArray();
			array.AddRange(new JavaScriptSerializer().Deserialize<object[]>(text));
			return array;
		}
	}
}
