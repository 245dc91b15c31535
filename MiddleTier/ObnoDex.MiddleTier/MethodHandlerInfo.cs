/*
 * Pairs a handler type with the names of its request and response elements. The two-argument
 * constructor uses the request name for the response as well.
 */
using System;

namespace ObnoDex.MiddleTier
{
	public class MethodHandlerInfo
	{
		public readonly System.Type HandlerType;
		public readonly string RequestElementName;
		public readonly string ResponseElementName;

		public MethodHandlerInfo(Type handlerType, string requestElementName, string responseElementName)
		{
			HandlerType = handlerType;
			RequestElementName = requestElementName;
			ResponseElementName = responseElementName;
		}

		public MethodHandlerInfo(Type handlerType, string requestElementName)
		{
			HandlerType = handlerType;
			RequestElementName = requestElementName;
			ResponseElementName = requestElementName;
		}
	}
}
