/*
 * Exception raised by the upload code; Upload creates it with the flag true when the module or
 * upload record is missing, or the trial has ended.
 */
using System;

namespace GalriTor.PowUpload
{
	/// <summary>
	/// Summary description for PowUploadException.
	/// </summary>
	class PowUploadException : Exception
	{
		/// <summary>
		/// Stays false unless the two-argument constructor sets it.
		/// </summary>
		internal bool _throwimmediatly = false;

		public override string ToString()
		{
			return base.ToString();
		}

		public PowUploadException()
		{
		}

		public PowUploadException(string message) : base(message)
		{
		}

		public PowUploadException(string message, bool throwImmediatly) : base(message)
		{
			this._throwimmediatly = throwImmediatly;
		}
	}
}
