using System;

namespace Rebex
{
	/// <summary>
	/// Builds the exceptions and messages the libraries use for bad arguments and failed calls.
	/// </summary>
	internal static class ExceptionTools
	{
		public static ArgumentOutOfRangeException CreateArgumentOutOfRangeException(string paramName, object actualValue, string message)
		{
			return new ArgumentOutOfRangeException(paramName, actualValue, message);
		}

		public static string GetErrorMessage(Exception error)
		{
			return error.Message;
		}
	}
}
