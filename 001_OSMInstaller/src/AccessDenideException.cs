using System;

namespace OSMInstaller
{
	/// <summary>
	/// Thrown when a file can't be opened for writing; AppException is the exception that it wraps.
	/// </summary>
	public class AccessDenideException : Exception
	{
		public AccessDenideException(Exception appException) : base(appException.Message, appException)
		{
		}

		public Exception AppException
		{
			get { return InnerException; }
		}
	}
}
