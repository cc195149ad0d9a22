using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.Hosting;

namespace GalriTor.PowUpload
{
	/// <summary>The process Instance</summary>
	internal class ProcessProgress
	{
		/// <summary>Intialize an instance by id (number)</summary>
		/// <param name="id"></param>
		internal ProcessProgress(int id) 
		{ 
			// _id must be set before Reset, because Reset logs with it.
			this._id = id.ToString(); 
			Reset();
		}

		/// <summary>Intialize an instance by ID (string)</summary>
		/// <param name="id"></param>
		internal ProcessProgress(string id) 
		{ 
			this._id = id; 
			Reset();
		}
		
		/// <summary>Reset the value </summary>
		internal void Reset()
		{
			GalriTor.PowUpload.UploadModule.AddDebugInfo("ProcessProgress.Constructor()", _id);
			this._CurrentFileName = "";
			this._CurrentFileUploadedBytes = 0;
			this._TotalBytes = 0;
			this._UploadedBytes = 0;
			this._SecondsDone = 0;
			this._ReadSinseLastTime = 0;
			this._StartTime = DateTime.Now;
			this._EndTime = DateTime.MinValue;
			this._LastTime = DateTime.Now;
			this._TimeSinseLastTime = DateTime.Now.Subtract(_LastTime);
			this._UploadedFilesCount = 0;
			this._UploadComplete = false;
			this._Status = UploadState.Waiting;			
			this._cnt = 0;
			this._UploadModuleID = -1;

			// A fresh array on every Reset clears the speed history.
			this._ReadSinseLastTimeArr = new long[Constants.CountApproximatePoints];
			this._Files = new UploadedFileCollection();
			this._FormFields = new System.Collections.Specialized.NameValueCollection();
			this._bwc = null;
			this._WorkerRequest = null;
			this._HttpContext = null;
			this._lastError = null;
			this._ProcessUpload = null;
			this._CustomData = null;
		}

		/// <summary>The user data of the upload process. Can be uset to save a custom data here or run the same form with the differnt html code.</summary>
		internal object _CustomData = null;
	
		/// <summary>Name of the current file.</summary>
		internal string _CurrentFileName;

		/// <summary>Uploaded bytes of the current file.</summary>
		internal long _CurrentFileUploadedBytes;

		/// <summary>Content-Length from the clients browser POST request ("total bytes").</summary>
		internal long _TotalBytes;

		/// <summary>Countm of uploaded bytes ("uploaded bytes".</summary>
		internal long _UploadedBytes;

		/// <summary>Seconds from the upload start ("seconds uploading").</summary>
		internal double _SecondsDone;

		/// <summary>Counts bytes read sinse last time ("bytes read").</summary>
		internal long _ReadSinseLastTime;

		/// <summary/>
		private long[] _ReadSinseLastTimeArr = null;

		/// <summary/>
		internal DateTime _StartTime;

		/// <summary/>
		internal DateTime _EndTime;

		/// <summary/>
		internal DateTime _LastTime;

		/// <summary/>
		internal TimeSpan _TimeSinseLastTime;

		/// <summary>Counter of the uploaded files.</summary>
		internal int _UploadedFilesCount;

		/// <summary>Have the upload been completed.</summary>
		internal bool _UploadComplete;

		/// <summary>The collection with the uploaded (or uploading) files.</summary>
		internal UploadedFileCollection _Files = null;

		/// <summary/>
		internal NameValueCollection _FormFields = null;

		/// <summary>Current upload status</summary>
		internal UploadState _Status;

		/// <summary>The internal _bwc is an instance of the
		/// <see cref="BandwidthControl"/> class.
		/// </summary>
		internal BandwidthControl _bwc = null;

		/// <summary>The HttpWorkerRequest object</summary>
		internal HttpWorkerRequest _WorkerRequest = null;

		/// <summary>The HttpContext object</summary>
		internal HttpContext _HttpContext = null;

		/// <summary>The last error message.</summary>
		internal System.Exception _lastError = null;

		/// <summary>The ID of the process upload.</summary>
		private string _id = null;

		/// <summary>Internal counter.</summary>
		private int _cnt;

		/// <summary>The reference to the current process upload.</summary>
		internal ProcessUpload _ProcessUpload = null;

		/// <summary>The reference to the current PUT process upload.</summary>
		internal ProcessUploadPut _ProcessUploadPut = null;
		
		/// <summary>ID of the upload module.</summary>
		internal int _UploadModuleID;


		/// <summary>Dispose all instances. Remove an instance from the collection.</summary>
		internal void Dispose()
		{
			GalriTor.PowUpload.UploadModule.AddDebugInfo("ProcessProgress.Dispose(). Stack trace for current level: " + Environment.StackTrace, _id);

			// Dispose uploaded files
			try
			{
				// The catch also covers _Files being null; Dispose must not throw, since the
				// finalizer calls it.
				_Files.Dispose();
			}
			catch {}

			try
			{
				if (_id != null && UploadModule.colProcessProgress != null && UploadModule.colProcessProgress[this._id] != null)
				{
					// Remove the entry only if it is this very instance, so a newer progress
					// stored under the same id is left alone even when Dispose runs twice,
					// explicitly and from the finalizer.
					if (this == (ProcessProgress)UploadModule.colProcessProgress[this._id])
					{
						GalriTor.PowUpload.UploadModule.AddDebugInfo("ProcessProgress.Dispose(): Instance equal to colProcessProgress[id]", _id);
						UploadModule.colProcessProgress[this._id] = null;
						UploadModule.colProcessProgress.Remove(this._id);
					}
				}
				else
				{
					GalriTor.PowUpload.UploadModule.AddDebugInfo("ProcessProgress.Dispose(): colProcessProgress[id] is null", _id);
				}
			}
			catch {}
		}

		/// <summary>Set the read bytes count sinse last time</summary>
		/// <param name="countbytes"></param>
		internal void SetReadSinseLastTime(long countbytes)
		{
			// Ring buffer of CountApproximatePoints samples: write at _cnt, then advance and wrap
			// from 19 back to 0.
			this._ReadSinseLastTimeArr[this._cnt] = countbytes;
			
			int c = 0;
			this._cnt++;
			if (this._cnt > Constants.CountApproximatePoints - 1)
			{
				this._cnt = 0;
			}

			long total = 0;
			int t = 0;
			// Only non-zero samples are averaged, so empty reads do not drag the figure down.
			// Samples 100, 0 and 300 give 200.
			foreach (long l in _ReadSinseLastTimeArr)
			{
				t = (int)l;
				if (t != 0)
				{
					total = total + t;
					c++;
				}
			}
			if (c != 0)
			{
				this._ReadSinseLastTime = total / c;
			}
			else
			{
				// All samples are zero, or none has been taken since Reset.
				this._ReadSinseLastTime = 0;
			}
		}

		/// <summary>Dispose() on the finalizer</summary>
		~ProcessProgress()
		{
			this.Dispose();
		}
	}
}
