// Stand-in for the Kingdee BOS platform's Context and KDException, which can't be had here.
using System;

namespace Kingdee.BOS
{
	public class Context
	{
		public string DBId { get; set; }
	}

	public class KDException : Exception
	{
		public KDException(string code, string message) : this(code, message, null)
		{
		}

		public KDException(string code, string message, Exception inner) : base(message, inner)
		{
		}
	}
}
