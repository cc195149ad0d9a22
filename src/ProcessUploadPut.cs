/*
 * Receives the body of an HTTP PUT upload for one upload id and writes it to a temp file, resuming
 * an earlier partial file when one exists for the same name and user. ParseRequest runs every step
 * in a fixed order: it reads config and the user id, resets progress, checks the Content-Range
 * header, and then calls NewFileFound to open the target file. readData then streams the body
 * chunk by chunk into that file and into the optional upload handle, and EndFileFound either
 * registers the finished file or stores the partial one for a later resume. Progress, status and
 * the worker request are shared through the ProcessProgress object registered under the same id.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.IO;
using System.Text;

namespace GalriTor.PowUpload
{
	internal class ProcessUploadPut
	{

		// poweruploa interface
		internal IUploadHandle _uploadHandle = null;
		// information about ID and POWUpload interface
		internal PowUpload _hInfo;
		// ID for ProcessProgress class
		private string _id;
		// Current context
		internal System.Web.HttpApplication _app = null;

		/// <summary>
		/// Built by GetUserId. Together with the path-info file name it keys the search for a
		/// partial upload to resume.
		/// </summary>
		private string _userId = "";

		//Config vars
		private string _TempFolderPath;
		/// <summary>
		/// _requestFileName prefers the absolute-path header, while _fileNameFromPathInfo always
		/// comes from the URL path info; partial uploads are stored and looked up under the latter.
		/// </summary>
		private string _requestFileName = "";
		private string _fileNameFromPathInfo = "";
		/// <summary>
		/// First byte offset and total length from Content-Range; both stay 0 when the header is
		/// absent or a part fails to parse.
		/// </summary>
		private long _range = 0;
		private long _fileLength = 0;
		
		//File and buffer sizes
		private int _buffersize;

		//values of uploaded and readed data
		internal long _ContentLength=0;
		/// <summary>
		/// Absolute position reached in the target file, so on resume it starts at _range rather
		/// than 0.
		/// </summary>
		private long _counter;
		/// <summary>
		/// Bytes read since the last speed sample; SetProgressState hands it over and resets it.
		/// </summary>
		private long _ReadSinseLastTime=0;
		/// <summary>
		/// 201 when a new temp file is created, 200 when a partial file is resumed, 416 when
		/// initRangeHeader rejects the range.
		/// </summary>
		int _responseCode = 200;

		//Var for write to file and another staff
		private int _read = 0;
		private bool _WriteFiles = true;
		byte[] _data;
		//time of upload start and end
		DateTime _StartTime;
		DateTime _EndTime;

		//reference to ProcessProgress class
		private ProcessProgress _UploadProgress = null;

		/// <summary>
		/// Set from the upload handle's NewFileFound answer and put back to true after each file.
		/// </summary>
		private bool _WriteCurrentFile = true;
		private UploadedFile _fClass = null;
		private System.Text.Encoding _encoding = null;
		/// <summary>
		/// Set by Dispose; ParseRequest then skips error reporting and OnEndReadRequest.
		/// </summary>
		private bool _WasDisposed = false;

		/// <summary>
		/// Links to the ProcessProgress already registered under the same id and sets its back
		/// reference; if none is registered, construction fails.
		/// </summary>
		internal ProcessUploadPut(string id)
		{
			_id = id;
			// check id's exists in ProcessProgress class
			if (UploadModule.colProcessProgress[id] != null)
			{
				UploadModule.AddDebugInfo("ProcessUpload.Constructor(): colProcessProgress[id] found", _id);
				_UploadProgress = (ProcessProgress)UploadModule.colProcessProgress[id];
				_UploadProgress._ProcessUploadPut = this;
			}
			else
			{
				throw new Exception("ProcessProgress with id=" + _id + " not found!");
			}
		}

		/// <summary>
		/// Concatenates, in order, remote IP, session id, a named cookie value and a named header
		/// value, each only when its setting enables it and the value is present, with no
		/// separator. A step that throws (for example no session) is skipped, so the result may be
		/// empty.
		/// </summary>
		internal static string GetUserId(System.Web.HttpApplication app, string id)
		{
			string uid = "";
			try
			{
				if ((bool)Settings.GetValue(id, Settings.SettingsParams.PUTUseIPForUserId))
				{
					uid += app.Context.Request.ServerVariables["REMOTE_ADDR"];
				}
			}
			catch (Exception ex)
			{
				UploadModule.AddDebugInfo(ex.Message);
			}

			try
			{
				if ((bool)Settings.GetValue(id, Settings.SettingsParams.PUTUseSessionIdForUserId))
				{
					uid += app.Session.SessionID;
				}
			}
			catch
			{
			}

			try
			{
				if (Settings.GetValue(id, Settings.SettingsParams.PUTCookieNameForUserId) != null && app.Context.Request.Cookies[(string)Settings.GetValue(id, Settings.SettingsParams.PUTCookieNameForUserId)] != null)
				{
					uid += app.Context.Request.Cookies[(string)Settings.GetValue(id, Settings.SettingsParams.PUTCookieNameForUserId)].Value;
				}
			}
			catch
			{
			}

			try
			{
				if (Settings.GetValue(id, Settings.SettingsParams.PUTHeaderNameForUserId) != null && app.Request.Headers[(string)Settings.GetValue(id, Settings.SettingsParams.PUTHeaderNameForUserId)] != null)
				{
					uid += app.Request.Headers[(string)Settings.GetValue(id, Settings.SettingsParams.PUTHeaderNameForUserId)];
				}
			}
			catch
			{
			}
			return uid;
		}

		/// <summary>
		/// The configured temp path is first tried as an environment variable name and replaced by
		/// that variable's value when it is set. A trailing backslash is then ensured, and a
		/// missing folder is created; if creation fails, DirectoryNotFoundException aborts
		/// ParseRequest.
		/// </summary>
		private void InitConfigVars()
		{
			_TempFolderPath = (string)Settings.GetValue(_id, Settings.SettingsParams.TempPath);
			
			string varValue;
			try
			{
				varValue = Environment.GetEnvironmentVariable(_TempFolderPath);
				if (varValue != null)
				{
					_TempFolderPath = varValue;
				}
			}
			catch
			{
			}

			if (_TempFolderPath != null && !_TempFolderPath.EndsWith(@"\"))
			{
				_TempFolderPath += @"\";
			}
			if (!System.IO.Directory.Exists(_TempFolderPath))
			{
				try
				{
					System.IO.Directory.CreateDirectory(_TempFolderPath);
				}
				catch
				{
					UploadModule.AddDebugInfo("ProcessUpload.InitConfigVars(): Folder " + _TempFolderPath + " not found and can't be created", _id);
					throw new DirectoryNotFoundException(string.Format("The folder {0} does not exist and cannot be created!", _TempFolderPath));
				}
			}

			// Used both as the read chunk size in readData and for BandwidthControl.
			_buffersize = (int)Settings.GetValue(_id, Settings.SettingsParams.BufferSize);
			UploadModule.AddDebugInfo("ProcessUpload.InitConfigVars(): Temp folder " + _TempFolderPath + ", chunkSize=" + _buffersize, _id);
		}

		/// <summary>
		/// Resets the shared counters before any byte is read; TimeSinseLastTime starts near zero
		/// because both times are taken back to back.
		/// </summary>
		private void InitProgressState()
		{
			//start resetting all progress state vars
			_UploadProgress._UploadedBytes = 0;
			_UploadProgress._ReadSinseLastTime = 0;
			_UploadProgress._StartTime = DateTime.Now;
			_UploadProgress._LastTime = DateTime.Now;
			_UploadProgress._CurrentFileName = "";
			_UploadProgress._Status = UploadState.Uploading;
			_UploadProgress._TimeSinseLastTime = _UploadProgress._LastTime.Subtract(_UploadProgress._StartTime);
			_UploadProgress._SecondsDone = 0;
			_UploadProgress._TotalBytes = _ContentLength;
			//end resetting progress state vars
		}

		/// <summary>
		/// Publishes the running count as both current-file and total bytes. The speed sample is
		/// handed over only once 900 ms or more have passed, so reads add up until then. Example:
		/// chunks at 300, 600 and 950 ms after the last sample produce one sample holding all three
		/// reads.
		/// </summary>
		private void SetProgressState()
		{
			_UploadProgress._CurrentFileUploadedBytes = _counter;
			_UploadProgress._UploadedBytes = _counter;

			if (DateTime.Now.Subtract(_UploadProgress._LastTime).TotalMilliseconds >= 900)
			{
				_UploadProgress._TimeSinseLastTime = DateTime.Now.Subtract(_UploadProgress._LastTime);
				_UploadProgress._LastTime = DateTime.Now;
				_UploadProgress.SetReadSinseLastTime(_ReadSinseLastTime);
				_ReadSinseLastTime = 0;
			}
			_UploadProgress._SecondsDone = (double)DateTime.Now.Subtract(_UploadProgress._StartTime).TotalSeconds;
		}

		/// <summary>
		/// The declared length is the Content-Range total when one was parsed, otherwise the
		/// request content length. If the handle vetoes the file, it is only marked rejected and no
		/// stream is opened. Otherwise an existing partial file for this user and name is reopened
		/// at _range with status 200, or a fresh temp name is used from position 0 with status 201.
		/// </summary>
		private void NewFileFound()
		{
			string TempFileName = "";
			long curContentLength = _ContentLength;
			if (_fileLength != 0)
			{
				curContentLength = _fileLength;
			}

			if (_UploadProgress != null)
			{
				_UploadProgress._CurrentFileName = _requestFileName;
				_UploadProgress._CurrentFileUploadedBytes = 0;
			}

			_fClass = new UploadedFile();
			_fClass._ClientFilePath = _requestFileName;
			_fClass._ContentLength = curContentLength; // full content length. In case of POST request it is the same as _ContentLengtn
			_fClass._FieldName = null;
			_fClass._ContentType = null;
			
			// With an empty file name the handle is not asked and writing stays enabled.
			if (_uploadHandle != null && _requestFileName != "")
			{
				_WriteCurrentFile = _uploadHandle.NewFileFound(_fClass, _hInfo);
			}

			if (_WriteFiles && _WriteCurrentFile)
			{
				TempFileName = UnuploadedFile.FindFile(_fileNameFromPathInfo, _userId, false, false);
				if (TempFileName == null || TempFileName == "")
				{
					_fClass._TempFileName = ProcessUpload.GenerateTempFileName(_TempFolderPath);
				}
				else
				{
					_fClass._TempFileName = TempFileName;
				}

				// OpenOrCreate does not truncate, so the bytes already in a resumed file stay in
				// place.
				_fClass._fs = new System.IO.FileStream(_fClass._TempFileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);

				_fClass._w = new System.IO.BinaryWriter(_fClass._fs);
				if (TempFileName != null && TempFileName != "" && _range >= 0)
				{
					_responseCode = 200;
					_fClass._w.BaseStream.Position = _range;
					// Keeps later totals and EndFileFound's completeness check in absolute file
					// positions.
					_counter = _range;
				}
				else
				{
					_responseCode = 201;
					_fClass._w.BaseStream.Position = 0;
				}
			}
			else
			{
				_fClass._Rejected = true;
			}
		}

		/// <summary>
		/// Closes the stream and drops any stored resume entry for this user and name. It then
		/// treats the upload as partial if the count falls short of the Content-Range total, or if
		/// this request delivered fewer bytes than its content length. Example: total 1000, resumed
		/// at 400, stopped at 700 means 700 != 1000, so the temp file is kept and recorded as an
		/// UnuploadedFile with _Length 700. Otherwise the file joins the progress file collection.
		/// </summary>
		private void EndFileFound()
		{
			CloseCurrentFileStream();

			if (_WriteFiles && _WriteCurrentFile)
			{
				// Removes the old entry without deleting its file, since this request may be
				// writing into that same file.
				UnuploadedFile.FindFile(_fileNameFromPathInfo, _userId, true, false);

				if ((_fileLength != 0 && _counter != _fileLength) || (_ContentLength != 0 && (_counter - _range) < _ContentLength))
				{
					_fClass._CanDelete = false;
					UploadModule.UnuploadedFiles.Add(_id, new UnuploadedFile(_id));
					UnuploadedFile _us = (UnuploadedFile)UploadModule.UnuploadedFiles[_id];
					_us._TempFileName = _fClass._TempFileName;
					_us._Length = _counter;
					_us._FileName = _fileNameFromPathInfo;
					_us._StartTime = _StartTime;
					_us._EndTime = DateTime.Now;
					_us._UserId = _userId;
					_us._UploadModuleID = _UploadProgress._UploadModuleID;
				}
			}

			// If this is a file
			if (_fClass._ContentLength >= 0 && _fClass._CanDelete)
			{
				_fClass._IsComplete = true; // Flag that file is complete
				_fClass._fs = null;
				_fClass._w = null;
				_UploadProgress._Files.AddFile(_fClass._FieldName, _fClass); // Add it to collection of files
				_UploadProgress._UploadedFilesCount++; // Increase counter of files

				// Reset state vars about current file
				_UploadProgress._CurrentFileName = "";
				_UploadProgress._CurrentFileUploadedBytes = 0;
			}
			else
			{
				_fClass.Dispose();
			}

			//Call appropriate USER-DEFINED function to start uploading
			try
			{
				// Handle exceptions are swallowed so they cannot interrupt the end-of-file cleanup
				// below.
				if ( _uploadHandle != null && _fClass._ClientFilePath != "")
				{
					_uploadHandle.EndFileFound(_fClass, _hInfo);
				}
			}
			catch
			{
			}


			if (_UploadProgress != null)
			{
				_UploadProgress._CurrentFileName = "";
			}
			// Reset flag. New files can be uploaded if delegate is not defined.
			_WriteCurrentFile = true;

			if (_UploadProgress != null)
			{
				_UploadProgress._CurrentFileUploadedBytes = 0;
			}
		}

		private bool IsCancelled()
		{
			if (_UploadProgress != null && _UploadProgress._Status == UploadState.Cancelled)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Copies exactly length bytes into a new array, so the handle never sees stale bytes past
		/// the read or the buffer that the next read overwrites. Handle exceptions are swallowed.
		/// </summary>
		private void CallUserFunction(byte[] tempBuff, int startPos, int length)
		{
			byte[] buf = new byte[length];
			Array.Copy(tempBuff, startPos, buf, 0, length);

			//Call appropriate USER-DEFINED function to upload
			try
			{
				if (_uploadHandle != null)
				{
					_uploadHandle.WriteChunk(buf, _hInfo);
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Parses "bytes first-last/total" using offset 6 and the '-' and '/' positions; a part
		/// that fails becomes 0. Example: "bytes 100-199/500" gives _range 100, last 199 and total
		/// 500, which passes. The range is refused with 416 when first &gt; last, the span exceeds
		/// the total, last is at or past the total, or a stored partial file exists and first lies
		/// beyond its saved length. An entirely unparsable header gives 0 &gt;= 0 and is refused.
		/// </summary>
		private void initRangeHeader()
		{
			// Check Content-Range header to get range sent by client.
			if (_app.Context.Request.Headers[HttpWorkerRequest.GetKnownRequestHeaderName(HttpWorkerRequest.HeaderContentRange)] != null)
			{
				//Formato bytes 100-200/300
				// INICIO parsing del Range
				string sRange = "";
				long iTotalLength = 0;
				long iBytesToSend = 0;
				long iLastByte = 0;
				sRange = _app.Context.Request.Headers[HttpWorkerRequest.GetKnownRequestHeaderName(HttpWorkerRequest.HeaderContentRange)];
				try
				{
					_range = System.Convert.ToInt64(sRange.Substring(6, sRange.IndexOf("-") - 6));
				}
				catch
				{
					_range = 0;
				}

				try
				{
					_fileLength = Int64.Parse(sRange.Substring(sRange.IndexOf("/") + 1, sRange.Length - sRange.IndexOf("/") - 1));
				}
				catch
				{
					_fileLength = 0;
				}

				try
				{
					iLastByte = System.Convert.ToInt64(sRange.Substring(sRange.IndexOf("-") + 1, sRange.IndexOf("/") - sRange.IndexOf("-") - 1));
				}
				catch
				{
					iLastByte = 0;
				}
				// FIN parsing del Range
				string s_PathInfo = UnuploadedFile.FindFile(_requestFileName, _userId, false, true);
				if (s_PathInfo != null)
				{
					iBytesToSend = ((UnuploadedFile)UploadModule.UnuploadedFiles[s_PathInfo])._Length;
				}

				if ((_range > iLastByte) || ((iLastByte - _range) > _fileLength) || (iLastByte >= _fileLength) || (s_PathInfo != null && _range > iBytesToSend))
				{
					//Range Not Satisfiable
					_responseCode = (int)System.Net.HttpStatusCode.RequestedRangeNotSatisfiable;
					_app.Response.StatusCode = _responseCode;
					if (s_PathInfo != null)
					{
						// Tells the client how many bytes are already saved, so it can restart
						// from there.
						_app.Response.AddHeader(HttpWorkerRequest.GetKnownResponseHeaderName(HttpWorkerRequest.HeaderContentLength), iBytesToSend.ToString());
					}
					throw new Exception(string.Format("Request have wrong Content-range header."));
				}
			}
		}

		/// <summary>
		/// First takes the part of the body the worker request already preloaded, then calls
		/// ReadEntityBody for up to _buffersize bytes at a time until a call returns 0. Each chunk
		/// goes to the handle first, then to the file when writing is enabled, and then into
		/// _counter and the speed sample. When a bandwidth limit is active, Limit is called with
		/// each read size before the chunk is passed on.
		/// </summary>
		private bool readData()
		{
			byte[] preloaded = _UploadProgress._WorkerRequest.GetPreloadedEntityBody();

			if (preloaded != null)
			{
				_data = new byte[preloaded.Length+1];
			    _data = _UploadProgress._WorkerRequest.GetPreloadedEntityBody();
				CallUserFunction(_data, 0, _data.Length);

				if (_WriteFiles && _WriteCurrentFile)
				{
					_fClass._w.Write(_data);
				}
			}
			else
			{
				_data = new byte[0];
			}
			_read = _data.Length;
			
			// Prepare Data for Process Write and Shunk Write
			_counter += _data.Length;
			// Assigned rather than added, starting the speed sample with the preloaded bytes.
			_ReadSinseLastTime = _read;

			SetProgressState();

			// Read all data

			_data = new byte[_buffersize];
			while (true)
			{
				// Check for cancel action
				if (IsCancelled()) 
				{
					// On cancel an empty body is set on the worker request.
					Common.SetFormBodyAtWorkerRequest(_UploadProgress._WorkerRequest, new byte[] {}, _app);
				}

				// Read data from stream
				_read = _UploadProgress._WorkerRequest.ReadEntityBody(_data, _buffersize);

				if (_read == 0)
				{
					return false;
				}

				if (_UploadProgress._bwc.IsLimit)
				{
					_UploadProgress._bwc.Limit(_read);
				}
		
				CallUserFunction(_data, 0, _read);

				// If need to write in files - write
				if (_WriteFiles && _WriteCurrentFile)
				{
					_fClass._w.Write(_data, 0, _read);
				}

				// Prepare Data for Process Write and Shunk Write .
				_counter += _read;
				_ReadSinseLastTime += _read;

				SetProgressState();
			}
		}

		/// <summary>
		/// Unless getPathInfo is set, a header named by the PUTHeaderAbsoluteFilePath setting wins
		/// when present; otherwise the URL-decoded path info is used. The raw request path is used
		/// only when path info is null.
		/// </summary>
		internal static string getFileNameWithPutMethod(System.Web.HttpApplication app, string id, bool getPathInfo)
		{
			if (getPathInfo == false && (app.Context.Request.Headers[Settings.GetValue(id, Settings.SettingsParams.PUTHeaderAbsoluteFilePath).ToString()] != null))
			{
				//Path para el nombre del archivo unuploadedFile.FindFile()
				return HttpUtility.UrlDecode(app.Context.Request.Headers[Settings.GetValue(id, Settings.SettingsParams.PUTHeaderAbsoluteFilePath).ToString()]);
			}
			else if (app.Context.Request.PathInfo != null)
			{
				return HttpUtility.UrlDecode(app.Context.Request.PathInfo);
			}
			else
			{
				return app.Context.Request.Path;
			}
		}
		/// <summary>
		/// NewFileFound reads _range and _fileLength, so the range check must come first, and
		/// readData needs the stream that NewFileFound opens. _ContentLength is read here, and if
		/// left at 0 the content-length test in EndFileFound is skipped. On failure, unless
		/// cancelled or disposed, the temp file is deleted, status becomes Error, and a wrapped
		/// exception is rethrown unless the handle's ParseError returns false.
		/// </summary>
		internal void ParseRequest()
		{
			try
			{
				_StartTime = DateTime.Now;

				InitConfigVars();
				_userId = GetUserId(_app, _id);

				_encoding = ProcessUpload.GetEncoding(_app.Context.Request);

				_UploadProgress._TotalBytes = _ContentLength;
				InitProgressState();

				_UploadProgress._bwc = new BandwidthControl(_id, _buffersize, (int)Settings.GetValue(_id, Settings.SettingsParams.BandwidthLimit));
				_requestFileName = getFileNameWithPutMethod(_app, _id, false);
				_fileNameFromPathInfo = getFileNameWithPutMethod(_app, _id, true);

				initRangeHeader();

				NewFileFound();
				readData();
				EndFileFound();
			}
			catch (Exception e)
			{
				if (!IsCancelled() && !_WasDisposed)
				{
					UploadModule.AddDebugInfo("ProcessUploadPut.ParseRequest(): Exception: " + e.ToString(), _id);
					SetEndTime();
					bool errThrow = true;
					if (_uploadHandle != null)
					{
						errThrow = _uploadHandle.ParseError(e, _hInfo);
					}
					CloseAndDeleteCurrentFile();
					_UploadProgress._Status = UploadState.Error;
					_UploadProgress._lastError = e;
					Exception ee = new Exception("ProcessUploadPut exception catch: " + e.Message, e);
					if (errThrow)
					{
						throw ee;
					}
				}
			}

			// Also runs after a handled error, so the status code and message are set unless the
			// exception was rethrown.
			if (!_WasDisposed)
			{
				OnEndReadRequest();
			}
			SetEndTime();
		}

		private void SetEndTime()
		{
			_EndTime = DateTime.Now;
			if (_UploadProgress != null)
			{
				_UploadProgress._EndTime = DateTime.Now; // Set time
			}
		}

		/// <summary>
		/// Unless cancelled or disposed, it sets a message naming the temp file path as the request
		/// body. It then marks the progress complete: a dropped client turns the status into
		/// Cancelled, and an Error status is kept.
		/// </summary>
		private void OnEndReadRequest()
		{
			_app.Response.StatusCode = _responseCode;
			CloseCurrentFileStream();

			if (_WasDisposed == false && IsCancelled() == false)
			{
				string message = "";
				if (_fClass != null && _fClass._TempFileName != "")
				{
					message = string.Format("The original file is in the temp folder. Full path of the file: {0}", _fClass._TempFileName);
				}
				else
				{
					message = string.Format("The original file was not saved.", "");
				}
				Common.SetFormBodyAtWorkerRequest(_UploadProgress._WorkerRequest, (_encoding ?? Encoding.UTF8).GetBytes(message), _app); // no encoding yet if setup failed
			}

			if (_UploadProgress != null && _UploadProgress._WorkerRequest != null)
			{
				_UploadProgress._UploadComplete = true;
				if (_UploadProgress._WorkerRequest.IsClientConnected())
				{
					if (_UploadProgress._Status != UploadState.Error) // a parse error keeps its status
						_UploadProgress._Status = UploadState.Complete; // set status - okay
				}
				else
				{
					_UploadProgress._Status = UploadState.Cancelled;
				}
			}
		}

		/// <summary>
		/// Writer and stream are closed in separate guards, so a failure on one still lets the
		/// other close.
		/// </summary>
		private void CloseCurrentFileStream()
		{
			try
			{
				if (_fClass != null && _fClass._w != null)
				{
					_fClass._w.Close();
				}
			}
			catch
			{
			}
			try
			{
				if (_fClass != null && _fClass._fs != null)
				{
					_fClass._fs.Close();
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Deletes the temp file regardless of _CanDelete, so after an error a resumed partial file
		/// is removed as well.
		/// </summary>
		private void CloseAndDeleteCurrentFile()
		{
			CloseCurrentFileStream();
			try
			{
				if (_fClass != null && System.IO.File.Exists(_fClass._TempFileName))
				{
					File.Delete(_fClass._TempFileName);
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Deletes only when _CanDelete is set, which keeps a file stored for resuming.
		/// </summary>
		private void ClearOnError()
		{
			CloseCurrentFileStream();
			try
			{
				if (_fClass._CanDelete && _fClass != null && System.IO.File.Exists(_fClass._TempFileName))
				{
					File.Delete(_fClass._TempFileName);
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Marks the upload cancelled first, so IsCancelled stops ParseRequest's error handling. It
		/// then removes the current temp file, optionally disposes all collected files, and may
		/// close the client connection.
		/// </summary>
		private void CancelUpload(bool closeConnection, bool deleteFiles)
		{
			if (_UploadProgress != null)
			{
				_UploadProgress._Status = UploadState.Cancelled;
			}
			ClearOnError();
			if (deleteFiles == true)
			{
				if (_UploadProgress._Files != null)
				{
					UploadModule.AddDebugInfo("ProcessUploadPut.CancelUpload(): Dispose _Files", _id);
					_UploadProgress._Files.Dispose();
				}
			}
			if (closeConnection)
			{
				_UploadProgress._WorkerRequest.CloseConnection();
			}
		}

		/// <summary>
		/// Closes the stream but leaves the temp file on disk; the finalizer calls this as well.
		/// </summary>
		internal void Dispose()
		{
			_WasDisposed = true;
			UploadModule.AddDebugInfo("ProcessUploadPut.Dispose(). Stack trace for current level: " + Environment.StackTrace, _id);
			CloseCurrentFileStream();
		}
		~ProcessUploadPut()
		{
			Dispose();
		}
	}
}
