using System;

namespace GalriTor.PowUpload
{
	/// <summary>
	/// Summary description for Progress.
	/// </summary>
	public class Progress
	{
		private ProcessProgress _uploadProgress = null;
		private string _id;

		/// <summary>
		/// Looks the shared progress record up and caches it. Until the module has registered one
		/// for this id, every getter returns its default.
		/// </summary>
		private void RefreshProcess()
		{
			if(_uploadProgress != null) return;
			if(_id != null && _id != "" && UploadModule.ProgressUploads != null && UploadModule.ProgressUploads.Count > 0 && UploadModule.ProgressUploads[_id] != null)
			{
				_uploadProgress = (ProcessProgress)UploadModule.ProgressUploads[_id];
			}
		}

		public string id
		{
			get{return _id;}
			set
			{
				// Null is accepted here. Only the empty string is rejected.
				if (value == "")
				{
					throw new ArgumentException("The value cannot be empty");
				}
				this._id = value;
				// Drop the record cached for the old id, so the lookup runs for the new one.
				this._uploadProgress = null;
				this.RefreshProcess();
			}
		}

		/// <summary>
		/// Must create only instance of this class.
		/// </summary>
		/// <param name="id">ID of the upload process that is used. Thisd value must be taken from the current Upload instanse, that is created from the same page.</param>
		public Progress(string id)
		{
			// Construction fails when the progress bar setting is off, before the id is checked.
			if (!UploadModule.enableProgressBar)
			{
				throw new Exception("The enableProgressBar attribute in the web.config file is false. You cannot create a Progress class instanse!");
			}

			if (id == "")
			{
				throw new ArgumentException("The id parameter cannot be empty.");
			}

			this._id = id;
			this.RefreshProcess();
		}

		/// <summary>
		/// The average speed that the client has uploaded the files.
		/// </summary>
		public double BytesPerSecondAverage
		{
			get
			{
				this.RefreshProcess();
				if(_uploadProgress == null) return 0;
				// Zero elapsed seconds returns 0 instead of dividing by zero. For example,
				// 5,000,000 bytes over 10 seconds gives 500,000 bytes per second.
				if (_uploadProgress._SecondsDone != 0)
				{
					return (double)(_uploadProgress._UploadedBytes) / (double)_uploadProgress._SecondsDone;
				}
				return 0;
			}
		}

		/// <summary>
		/// The actual speed that the client has uploaded the files.
		/// </summary>
		public double BytesPerSecondCurrent
		{
			get
			{
				this.RefreshProcess();
				if(_uploadProgress == null) return 0;

				// Speed counts only while uploading. Any other state reports 0.
				if (this._uploadProgress._Status == UploadState.Uploading)
				{
					if (_uploadProgress._TimeSinseLastTime.TotalMilliseconds > 0)
					{
						// Bytes read since the last sample over its milliseconds, scaled to
						// seconds: 64,000 bytes in 500 ms gives 128,000 bytes per second.
						return (double)(_uploadProgress._ReadSinseLastTime) / (double)(_uploadProgress._TimeSinseLastTime.TotalMilliseconds) * 1000;
					}
					return 0;
				}
				else
				{
					return 0;
				}
			}
		}

		/// <summary>
		/// Seconds left to finisth the uploading process based on the actual speed.
		/// </summary>
		public double SecondsLeftCurrent
		{
			get
			{
				this.RefreshProcess();
				if(_uploadProgress == null) return 0;

				// A zero speed, including any state but Uploading, makes this 0 rather than
				// infinite.
				if (this.BytesPerSecondCurrent != 0)
				{
					// For example, 1,000,000 bytes left at 250,000 bytes per second gives 4
					// seconds.
					return (((double)_uploadProgress._TotalBytes - (double)_uploadProgress._UploadedBytes) / (double)this.BytesPerSecondCurrent);
				}
				return 0;
			}
		}

		/// <summary>
		/// Seconds left to finisth the uploading process based on the average speed.
		/// </summary>
		public double SecondsLeftAverage
		{
			get
			{
				this.RefreshProcess();
				if(_uploadProgress == null) return 0;

				if (this.BytesPerSecondAverage != 0)
				{
					return (((double)_uploadProgress._TotalBytes - (double)_uploadProgress._UploadedBytes) / (double)this.BytesPerSecondAverage);
				}
				return 0;
			}
		}

		/// <summary>
		/// How many seconds the uploading client is processing the uploading.
		/// </summary>
		public double SecondsDone
		{
			get
			{
				this.RefreshProcess();
				if(_uploadProgress == null) return 0;
				return _uploadProgress._SecondsDone;
			}
		}

		/// <summary>
		/// A status of the upload process.
		/// </summary>
		public double PercentDone
		{
			get
			{
				this.RefreshProcess();
				if(_uploadProgress == null) return 0;
				if (_uploadProgress._TotalBytes != 0)
				{
					// For example, 300 of 1,200 bytes gives 25. A zero total gives 0.
					return ((double)(_uploadProgress._UploadedBytes) * (double)100 / (double)(_uploadProgress._TotalBytes));
				}
				return 0;
			}
		}

		/// <summary>
		/// The total bytes that the client would to upload.
		/// </summary>
		public int TotalBytes
		{
			get
			{
				this.RefreshProcess();
				if(_uploadProgress == null) return 0;
				return _uploadProgress._TotalBytes;
			}
		}

		/// <summary>
		/// A value that represents a process state.
		/// </summary>
		public UploadState UploadStatus
		{
			get
			{
				this.RefreshProcess();
				// Before the record exists, the upload is reported as waiting.
				if(_uploadProgress == null) return UploadState.Waiting;
				return _uploadProgress._Status;
			}
		}

		/// <summary>
		/// The current number of uploaded files.
		/// </summary>
		public int UploadedFilesCount
		{
			get
			{
				this.RefreshProcess();
				if(_uploadProgress == null) return 0;
				
				return _uploadProgress._UploadedFilesCount;
			}
		}

		/// <summary>
		/// The current name of the file being uploaded.
		/// </summary>
		public string CurrentFileName
		{
			get
			{
				this.RefreshProcess();
				if(_uploadProgress == null) return "";
				return _uploadProgress._CurrentFileName;
			}
		}

		/// <summary>
		/// Indicate is a client has uploaded all files in this session.
		/// </summary>
		public bool UploadComplete
		{
			get
			{
				this.RefreshProcess();
				if(_uploadProgress == null) return false;
				return _uploadProgress._UploadComplete;
			}
		}

		/// <summary>
		/// Uploaded bytes value.
		/// </summary>
		public int UploadedBytes
		{
			get
			{
				this.RefreshProcess();
				if(_uploadProgress == null) return 0;
				return _uploadProgress._UploadedBytes;
			}
		}

		/// <summary>
		/// Call this method to cancel the process, that was called by the Upload class instanse.
		/// </summary>
		public void CancelUpload(bool closeConnection, bool deleteFiles)
		{
			// Cancelling goes through the upload table, not the cached progress record. An id with
			// no upload entry does nothing.
			if (UploadModule.Uploads[this._id] != null)
			{
				((ProcessUpload)UploadModule.Uploads[this._id]).CancelUpload(closeConnection, deleteFiles);
			}
		}

		public void CancelUpload(bool closeConnection)
		{
			// Uploaded files are kept unless deletion is asked for.
			CancelUpload(closeConnection, false);
		}

		/// <summary>
		/// Take the status value and determinate the string that represents it.
		/// </summary>
		public string UploadStatusString
		{
			get
			{
				this.RefreshProcess();
				// Matches the Waiting text so a missing record reads the same as a waiting upload.
				if(_uploadProgress == null) return "Waiting for upload";
				switch(this._uploadProgress._Status)
				{
					case UploadState.Waiting:
						return "Waiting for upload";
					case UploadState.Uploading:
						return "Uploading files";
					case UploadState.Complete:
						return "Upload completed";
					case UploadState.Error:
						return "An error was occured";
					case UploadState.Cancelled:
						return "Upload canceled";
					case UploadState.Rejected:
						return "Upload rejected";
					default:
						return "Waiting for upload";
				}
			}
		}
	}
}
