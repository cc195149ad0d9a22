using System;
using System.Web;

namespace GalriTor.PowUpload
{
	/// <summary>
	/// Creates the upload public instance.
	/// </summary>
	public class Upload
	{
		/// <summary>
		/// Binds this instance to the module's entry for the id and copies its files and last
		/// error. Throws if the module is absent, the trial has ended without a valid serial, or no
		/// entry exists.
		/// </summary>
		private void InitUpload()
		{
			if (UploadModule.colProcessProgress == null)
			{
				throw new PowUploadException(@"PowUpload module not found! You may be forgot to add the <httpModules> section in the Web.config file.", true);
			}

			if (this._id != null && this._id != "" && UploadModule.colProcessProgress[this._id] != null)
			{
				_lastError = ((ProcessProgress)UploadModule.colProcessProgress[this._id])._lastError;
				// The trial check runs only once an entry is found, after the last error has been
				// copied.
				if(!License.Registered && License.TrialEnd())
				{ 
					throw new PowUploadException(@"Trial period is over! Please contact with GalriTor to purchase PowUpload.", true);
				}
				this._Files = ((ProcessProgress)UploadModule.colProcessProgress[this._id])._Files;
				return;
			}

			throw new PowUploadException(string.Format(@"An upload process with the ID {0} has not been initialized.", this._id), true);
		}

		private string _id = null;
		private UploadedFileCollection _Files = null;
		private System.Exception _lastError = null;
		// Only the instance made for the page's own request releases the upload when collected.
		private bool _ownUpload = false;

		/// <summary>
		/// Default constructor. Id will be defined automaticaly.
		/// </summary>
		public Upload()
		{
			// Must match the id IsUploadInitialized() builds for the same request: the context
			// hash code followed by its timestamp ticks.
			this._id = System.Web.HttpContext.Current.GetHashCode().ToString() + System.Web.HttpContext.Current.Timestamp.Ticks.ToString();
			_ownUpload = true;
			InitUpload();
		}

		/// <summary>
		/// Specify ID of the upload process, that can be used by PowUpload plus control.
		/// Must be used when you're need to check an upload progress.
		/// </summary>
		/// <param name="id">ID of the upload process.</param>
		public Upload(string id)
		{
			// Null passes this check and then fails in InitUpload as an uninitialized id.
			if (id == "")
			{
				throw new ArgumentException("The id parameter cannot be empty.");
			}
			this._id = id;
			
			InitUpload();
		}

		/// <summary>
		/// Used to get an instance of all uploaded files. 
		/// </summary>
		public UploadedFileCollection Files
		{
			get
			{
				return this._Files;
			}
		}

		/// <summary>
		/// Last error that been occured on the server. This value also can be found in the ProcessUpload class instance.
		/// </summary>
		public System.Exception LastError
		{
			get
			{
				return this._lastError;
			}
		}

		/// <summary>
		/// Dispose all opened files and release the memory.
		/// </summary>
		public void Dispose()
		{
			try
			{
				// Failures while releasing files or the process are ignored, so the entry is still
				// removed from the table.
				this._Files.Dispose();
			}
			catch(Exception)
			{
			}
			if (this._id != null && this._id != "" && UploadModule.colProcessProgress[this._id] != null)
			{
				try
				{
					((ProcessProgress)UploadModule.colProcessProgress[this._id]).Dispose();
				}
				catch(Exception)
				{
				}
				UploadModule.colProcessProgress.Remove(this._id);
			}
		}

		//Destructor
		~Upload()
		{
			// An instance made by id may only be looking at an upload that is still running, so
			// it leaves the shared record alone.
			if (_ownUpload)
				Dispose();
		}

		/// <summary>
		/// Check if an upload process with the given ID was initialized on the server.
		/// </summary>
		private static bool _IsUploadInitialized(string id)
		{
			if (UploadModule.colProcessProgress == null)
			{
				throw new PowUploadException(@"PowUpload module not found! You may be forgot to add the <httpModules> section in the Web.config file.", true);
			}

			if (UploadModule.colProcessProgress[id] != null)
			{
				return true;
			}

			return false;
		}


		public static bool IsUploadInitialized()
		{
			return _IsUploadInitialized(System.Web.HttpContext.Current.GetHashCode().ToString() + System.Web.HttpContext.Current.Timestamp.Ticks.ToString());
		}

		public static bool IsUploadInitialized(string id)
		{
			return _IsUploadInitialized(id);
		}
	}
}
