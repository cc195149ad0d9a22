using System;
using System.Collections.Specialized;
using System.Web;
using GalriTor.PowUpload;


namespace GalriTor.PowUpload
{
	/// <summary>Description of the GalriTor.PowUpload class.</summary>
	public class PowUpload
	{
		/// <summary>private _id that initialized by a constructor.</summary>
		private string _id = null;
		
		/// <summary>A reference to the instance of the ProcessProgress class.</summary>
		private ProcessProgress _uploadProgress = null;

		/// <summary>Refresh the connected ProcessProgress class.</summary>
		/// <param name="absoluteReset">Sets a new reference to the ProcessProgress class or not.</param>
		private void RefreshProcess(bool absoluteReset)
		{
			// This is the same as absoluteReset or no progress being held. The lookup only happens
			// in the constructors and the id setter, so a progress registered later under the same
			// id is not seen until id is set again.
			if (absoluteReset || (!absoluteReset && this._uploadProgress == null))
			{
				if (_id != null) 
				{
					if (UploadModule.colProcessProgress[this._id] != null)
					{
						this._uploadProgress = (ProcessProgress)UploadModule.colProcessProgress[this._id];
					}
                    else
                    {
                        // With no progress bound, every property below returns its default: 0,
                        // null, "", Waiting or -1.
                        this._uploadProgress = null;
                    }
				}
			}
		}
		
		/// <summary/>
		public string id
		{
			get 
			{
				return _id;
			}
			set
			{
				if (value == null || value == "")
				{
					throw new ArgumentException(Constants.EmptyValue);
				}
				this._id = value;
				// Refresh ProcessProgress instance
				this.RefreshProcess(true);
			}
		}

		/// <summary>The constructor which we will use (you can use the default constructor too and set the instance 'id' property).</summary>
		/// <param name="id">Unigue ID for esch upload. Recomended use a HashCode and the timestamp data together.</param>
		public PowUpload(string id)
		{
			if (id == null || id == "")
			{
				throw new ArgumentException(Constants.idEmpty);
			}
			
			// A null collection means the upload module was never initialised, so fail here rather
			// than on first use.
			if (UploadModule.colProcessProgress == null)
			{
				throw new Exception(Constants.UploadModuleNotFound);
			}

			
			this._id = id;
			this.RefreshProcess(true);
			
			UploadModule.AddDebugInfo("PowUpload with id=" + this._id + " created.");
		}

		/// <summary>The construtor for using in the upload.aspx only (by default)</summary>
		public PowUpload()
		{
			if (UploadModule.colProcessProgress == null)
			{
				throw new Exception(Constants.UploadModuleNotFound);
			}

			// The default id joins the context hash code and the timestamp ticks as text; hash
			// 12345 and ticks 6789 give "123456789". It needs HttpContext.Current to be non-null.
			this._id = HttpContext.Current.GetHashCode().ToString() + HttpContext.Current.Timestamp.Ticks.ToString();
			this.RefreshProcess(true);

			UploadModule.AddDebugInfo("PowUpload with id=" + this._id + " created.");
		}

        /// <summary>
        /// User defined data
        /// </summary>
		public object CustomData
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._CustomData;
				}
				else
				{
					return null;
				}
			}
			set
			{
				if (this._uploadProgress != null)
				{
					this._uploadProgress._CustomData = value;
				}
			}
		}

        /// <summary>
        /// Last exception of error
        /// </summary>
		public Exception LastError
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._lastError;
				}
				else
				{
					return null;
				}
			}
		}

        /// <summary>
        /// Collection of form fields
        /// </summary>
		public NameValueCollection FormFields
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._FormFields;
				}
				else
				{
					return null;
				}
			}
		}

        /// <summary>
        /// Bandwidth limit for unit
        /// </summary>
		public long BandwidthLimit
		{
			get
			{
				if (this._uploadProgress != null && this._uploadProgress._bwc != null)
				{
					return this._uploadProgress._bwc.SpeedLimit;
				}
				else
				{
					// -1 means no bandwidth control is attached; in that case the setter below
					// does nothing.
					return -1;
				}
			}
			set
			{
				if (this._uploadProgress != null && this._uploadProgress._bwc != null)
				{
					// The SpeedLimit setter resets the control, so the speed measurement starts
					// again.
					this._uploadProgress._bwc.SpeedLimit = value;
				}
			}
		}

        /// <summary>
        /// Average speed from the start of upload in bytes pre second
        /// </summary>
		public double BytesPerSecondAverage
		{
			get
			{
				if (this._uploadProgress != null)
				{
					if (this._uploadProgress._SecondsDone != 0)
					{
						// Average since the start: 1,000,000 bytes over 4 seconds is 250,000 bytes
						// per second.
						return this._uploadProgress._UploadedBytes / this._uploadProgress._SecondsDone;
					}
				}
			
				return 0;
			}
		}

        /// <summary>
        /// Current speed (may be approximate value) in bytes pre second
        /// </summary>
		public double BytesPerSecondCurrent
		{
			get
			{
				if (this._uploadProgress != null)
				{
					if (this._uploadProgress._TimeSinseLastTime.TotalMilliseconds > 0)
					{
						// The averaged sample is divided by the time since the last read and
						// scaled to seconds. 8192 bytes in 50 ms gives 163,840 bytes per second.
						return (this._uploadProgress._ReadSinseLastTime / this._uploadProgress._TimeSinseLastTime.TotalMilliseconds) * 1000;
					}
				}
				return 0;
			}
		}

        /// <summary>
        /// Seconds before the current uploads complete (may be approximate value)
        /// </summary>
		public double SecondsLeftCurrent
		{
			get
			{
				if (this._uploadProgress != null)
				{
					if (this.BytesPerSecondCurrent != 0)
					{
						// Remaining bytes divided by the current speed: 1,000,000 bytes left at
						// 250,000 bytes per second is 4 seconds. A result of 0 can also mean the
						// speed is not yet known, not only that the upload is finished.
						return (this._uploadProgress._TotalBytes - this._uploadProgress._UploadedBytes) / this.BytesPerSecondCurrent;
					}
				}
			
				return 0;
			}
		}

        /// <summary>
        /// Average seconds before thew current upload complete
        /// </summary>
		public double SecondsLeftAverage
		{
			get
			{
				if (this._uploadProgress != null)
				{
					if (this.BytesPerSecondAverage != 0)
					{
						return (this._uploadProgress._TotalBytes - this._uploadProgress._UploadedBytes) / this.BytesPerSecondAverage;
					}
				}
			
				return 0;
			}
		}

        /// <summary>
        /// Seconds from the current upload start
        /// </summary>
		public double SecondsDone
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._SecondsDone;
				}
				else
				{
					return 0;
				}
			}
		}

        /// <summary>
        /// Percent done of current upload
        /// </summary>
		public double PercentDone
		{
			get
			{
				if (this._uploadProgress != null)
				{
					if (this._uploadProgress._TotalBytes != 0)
					{
						// 100d forces floating-point math; with long division the fraction would
						// be lost. 512 of 2048 bytes gives 25.0.
						return this._uploadProgress._UploadedBytes * 100d / this._uploadProgress._TotalBytes;
					}
				}
				return 0;
			}
		}

        /// <summary>
        /// Total bytes which will be uploaded
        /// </summary>
		public long TotalBytes
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._TotalBytes;
				}
				else
				{
					return 0;
				}
			}
		}

        /// <summary>
        /// Upload state
        /// </summary>
		public UploadState UploadStatus
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._Status;
				}
				else
				{
					return UploadState.Waiting;
				}
			}
		}

        /// <summary>
        /// Number of uploaded files
        /// </summary>
		public int UploadedFilesCount
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._UploadedFilesCount;
				}
				else
				{
					return 0;
				}
			}
		}

        /// <summary>
        /// Current file which get uploading
        /// </summary>
		public string CurrentFileName
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._CurrentFileName;
				}
				else
				{
					return "";
				}
			}
		}

        /// <summary>
        /// Bytes uploaded for current file
        /// </summary>
		public long CurrentFileUploadedBytes
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._CurrentFileUploadedBytes;
				}
				else
				{
					return 0;
				}
			}
		}

        /// <summary>
        /// True, if the upload complete
        /// </summary>
		public bool UploadComplete
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._UploadComplete;
				}
				else
				{
					return false;
				}
			}
		}

        /// <summary>
        /// Uploaded bytes
        /// </summary>
		public long UploadedBytes
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._UploadedBytes;
				}
				else
				{
					return 0;
				}
			}
		}

        /// <summary>
        /// Uploaded files collection
        /// </summary>
		public UploadedFileCollection Files
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._Files;
				}
				else
				{
					return null;
				}
			}
		}

        /// <summary>
        /// Reference to ISAPIWorkerRequest object
        /// </summary>
		public HttpWorkerRequest HttpWorkerRequest
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._WorkerRequest;
				}
				else
				{
					return null;
				}
			}
		}

        /// <summary>
        /// Reference to HttpContext
        /// </summary>
		public HttpContext HttpContext
		{
			get
			{
				if (this._uploadProgress != null)
				{
					return this._uploadProgress._HttpContext;
				}
				else
				{
					return null;
				}
			}
		}


		/// <summary>Cancel upload progress of current file (will cancelled uploading _CurrentFile)</summary>
		/// <param name="closeConnection">Close connection with client</param>
		/// <param name="deleteFiles">Delete uploaded files</param>
		public void CancelUpload(bool closeConnection, bool deleteFiles)
		{
			if (this._uploadProgress != null && this._uploadProgress._ProcessUpload != null)
			{
				// This only acts when a ProcessUpload is attached; otherwise the call does
				// nothing.
				this._uploadProgress._ProcessUpload.CancelUpload(closeConnection, deleteFiles);
			}
		}

		/// <summary>Cancel upload progress of current file (will cancelled uploading _CurrentFile)</summary>
		/// <param name="closeConnection">Close connection with client</param>
		public void CancelUpload(bool closeConnection)
		{
			// Uploaded files are kept by default.
			CancelUpload(closeConnection, false);
		}

		/// <summary>Returns the upload state as string (current language)</summary>
		public string UploadStatusString
		{
			get
			{
				if (this._uploadProgress != null)
				{
					switch (this._uploadProgress._Status)
					{
						case UploadState.Waiting:
							return Constants.UploadStateWaiting; 
						case UploadState.Uploading:
							return Constants.UploadStateUploading; 
						case UploadState.Complete:
							return Constants.UploadStateComplete; 
						case UploadState.Error:
							return Constants.UploadStateError; 
						case UploadState.Cancelled:
							return Constants.UploadStateCancelled; 
						case UploadState.Rejected:
							return Constants.UploadStateRejected; 
						case UploadState.ConnectionClosed:
							return Constants.UploadStateConnectionClosed; 
						// Unknown states and a missing progress both read as waiting.
						default:
							return Constants.UploadStateWaiting; 
					}
				}
				else
				{
					return Constants.UploadStateWaiting;
				}
			}
		}

		/// <summary>Dispose the PowUpload instance</summary>
		public void Dispose()
		{
            if (this._uploadProgress != null)
            {
                UploadModule.AddDebugInfo("PowUpload.Dispose() id=" + this.id + " . Stack trace for current level: " + Environment.StackTrace);

                try
                {
                    // Only the files are disposed; the progress entry stays in colProcessProgress,
                    // and any error is swallowed.
                    this._uploadProgress._Files.Dispose();
                }
                catch { }
            }
		}
	}
}
