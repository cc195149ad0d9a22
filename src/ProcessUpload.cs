/*
 * Streams a multipart/form-data body from the worker request in chunks and splits it at the
 * boundary bytes. File parts are written to temp files, form fields are collected, and a rebuilt
 * form body is handed back to the worker request. ParseRequest reads the preloaded body and then
 * further chunks into _TempBuff. A flag-driven loop moves between finding the first delimiter,
 * reading a part's headers and streaming its data up to the next delimiter. Progress, files,
 * fields and status go to the ProcessProgress registered under the same id. An optional
 * IUploadHandle is called for files, chunks, fields, errors and cancels, and CancelUpload and
 * Dispose set state the loop checks on each pass.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Web;

namespace GalriTor.PowUpload
{
	/// <summary>
	/// None of the parse fields are reset after ParseRequest, so each instance holds the state of a
	/// single request body.
	/// </summary>
	internal class ProcessUpload
	{
        /// <summary>
        /// Passed unchanged to every _uploadHandle callback.
        /// </summary>
        internal PowUpload _hInfo;

		/// <summary>
		/// Optional; when null the callbacks are skipped and every file the request allows is
		/// written.
		/// </summary>
		internal IUploadHandle _uploadHandle=null;
		internal HttpApplication _app = null;
		/// <summary>
		/// Set from the request's charset in ParseRequest; boundaries, headers and field values are
		/// all encoded and decoded with it.
		/// </summary>
		private Encoding _encoding = null;
		private ProcessProgress _UploadProgress = null;
        private String _id;
		private UploadedFile _fClass = null;
		PartHeader _HeaderValues = new PartHeader();

		/// <summary>
		/// Together with _Defis and _DeficesInBoundary, filled by InitBoundaries so InStrB_Boundary
		/// can skip bytes that cannot start a delimiter.
		/// </summary>
		private bool _OptimizeBoundarySeach = false;
		byte _Defis;
		/// <summary>
		/// _WriteFiles covers the whole request and turns false when the request is too long;
		/// _WriteCurrentFile is the handler's verdict for the current file only.
		/// </summary>
		private bool _WriteFiles = true;
		private bool _WriteCurrentFile = true;
		internal long _ContentLength = 0;

		/// <summary>
		/// Set by InitBoundaries to the opening delimiter, the delimiter used between parts, and
		/// the closing delimiter.
		/// </summary>
		private byte[] _Boundary;
		private byte[] _FirstBoundary;
		private byte[] _CloseBoundary;
		private int _DeficesInBoundary;

		/// <summary>
		/// Rebuilt multipart body for the worker request; only the first _FormBodyEndPos bytes are
		/// valid, the rest is spare room.
		/// </summary>
		private byte[] _FormBody = new byte[0];
		private long _FormBodyEndPos = 0;

		private bool _PreloadWasRead = false;
		/// <summary>
		/// _read is the byte count of the latest chunk in _data, and _counter below is the total
		/// read so far, preload included.
		/// </summary>
		private long _read = 0;
		string _TempFolderPath;
		long _counter = 0;
		/// <summary>
		/// _PosBoundary and _PosEndOfHeader are offsets in _TempBuff of the current delimiter and
		/// of the first byte after the current part's blank header line.
		/// </summary>
		private long _PosBoundary = -1;
		private long _PosEndOfHeader = -1;
		/// <summary>
		/// Bytes up to _TempBuffEndPos are valid, searches begin at _TempBuffSearchPos, and bytes
		/// from _LastWritePos on still have to go to the file or form body.
		/// </summary>
		private byte[] _TempBuff = new byte[0];
		byte[] _data = new byte[0];
		long _TempBuffEndPos = 0;
		long _TempBuffSearchPos = 0;
		long _LastWritePos = 0;
		private long _ReadSinseLastTime = 0;
		/// <summary>
		/// Read size from the bufferSize setting; GetChunk lowers it for the last chunk and it
		/// stays lowered.
		/// </summary>
		int _chunksize;

		/// <summary>
		/// Offset in _FormBody where the current field's value starts; 0 means no field value is
		/// pending.
		/// </summary>
		long _formFieldValueStartPos = 0;
		long _currentFileLength = 0;

		bool _WasDisposed = false;

		/// <summary>
		/// When true, the body comes from SimulateRequestArray, the encoded SimulateRequest, with
		/// SimulateBoundary, instead of from the worker request.
		/// </summary>
		bool IsSimulateRequest = false;

		string SimulateBoundary = "---abc";
		string SimulateRequest = " name=\"suka\"\r\n\r\nbody\r\n-----abc--"+new string( '-', 20 );
		byte[] SimulateRequestArray;

		/// <summary>
		/// Links this parser to the ProcessProgress already registered under id; without one there
		/// is nowhere to report, so construction fails.
		/// </summary>
		internal ProcessUpload(String id){
			_id = id;
			if(UploadModule.colProcessProgress[id]!=null){
				UploadModule.AddDebugInfo("ProcessUpload.Constructor(): colProcessProgress[id] found", _id);
				_UploadProgress = (ProcessProgress)UploadModule.colProcessProgress[id];
				_UploadProgress._ProcessUpload = this;		
			} else {
				throw new Exception("ProcessProgress with id="+ _id+" not found!");
			}
		}
		private void InitConfigVars(){

			// The tempPath setting may name an environment variable; if that variable exists its
			// value replaces the setting, otherwise the setting is used as a path.
			_TempFolderPath = (string)Settings.GetValue( _id, "tempPath");
			
			string s;
				try
				{
				
				s = Environment.GetEnvironmentVariable(_TempFolderPath);
				if(s!=null)
					_TempFolderPath = s;
				}catch { }
				
			// GenerateTempFileName appends the file name directly, so the folder path must end in
			// a backslash.
			if(_TempFolderPath!=null && !_TempFolderPath.EndsWith(@"\")){
				_TempFolderPath += @"\";
			}

			// A missing folder that cannot be created is fatal; ParseRequest's catch turns the
			// exception into an Error status.
			if (!Directory.Exists(_TempFolderPath))
			{
                try
                {
                    Directory.CreateDirectory(_TempFolderPath);
                }
                catch
                {
                    UploadModule.AddDebugInfo("ProcessUpload.InitConfigVars(): Folder "+ _TempFolderPath+" not found and can't be created", _id);
                    throw new DirectoryNotFoundException( string.Format("The folder {0} does not exist and cannot be created!", _TempFolderPath) );
                }
			}
			_chunksize = (int)Settings.GetValue(_id, "bufferSize");

			UploadModule.AddDebugInfo("ProcessUpload.InitConfigVars(): Temp folder "+_TempFolderPath+", chunkSize="+_chunksize, _id);
			
		}

		/// <summary>
		/// Falls back to UTF-8 when there is no Content-Type, no charset parameter or an unknown
		/// name. For 'multipart/form-data; charset="utf-8"; boundary=x' the text after 'charset='
		/// is cut at the first ';' (unless that is at offset 0), then trimmed and stripped of
		/// quotes, giving utf-8.
		/// </summary>
		internal static Encoding GetEncoding (HttpRequest request){
			string CharSet = "";
			string sContentType = request.ServerVariables["HTTP_Content_Type"];
			if(sContentType==null || sContentType.Length==0){
				sContentType = request.ServerVariables["CONTENT_TYPE"];
			}
			
			if (sContentType==null || sContentType.Length==0)
				return Encoding.UTF8;

			int indexstart = sContentType.ToLower().IndexOf("charset=");
			if(indexstart==-1)
				return Encoding.UTF8;
			
			CharSet = sContentType.Substring(indexstart+8, sContentType.Length - (indexstart+8));

			int indexend = CharSet.IndexOf(";");
			if(indexend>0)
				CharSet = CharSet.Substring(0,indexend);

			CharSet = CharSet.Trim().Replace("\"", "");

			if(CharSet!=""){
				try{
					return Encoding.GetEncoding(CharSet);
				}
				catch{}
			}
			return Encoding.UTF8;
		}

		/// <summary>
		/// Returns everything after 'boundary=' (matched case-insensitively) up to the first comma
		/// past its first character, or an empty string when there is no Content-Type or no
		/// boundary parameter; the text is not trimmed or unquoted.
		/// </summary>
		private string GetBoundary(HttpRequest request){

			string sContentType = request.ServerVariables["HTTP_Content_Type"];
			if(sContentType==null || sContentType.Length==0){
				sContentType = request.ServerVariables["CONTENT_TYPE"];
			}

			if (sContentType==null || sContentType.Length==0)
				  return "";

			int index = sContentType.ToLower().IndexOf("boundary=");
			if(index==-1)
				return "";
			
			string boundary = sContentType.Substring(index+9, sContentType.Length - (index+9));

			index = boundary.IndexOf(",");
			if(index>0)
            {
				boundary = boundary.Substring(0,index);
            }

            return boundary;
		}
		private byte[] StrToByteArray(string str){
			return _encoding.GetBytes(str);
		}


		/// <summary>
		/// Returns the start of the first match of inpBoundary at or after startpos that ends at or
		/// before endpos (-1 means the array's end), or -1. On a match, iscloseboundary is set when
		/// the four following bytes lie before the end and equal _CloseBoundary's bytes at the same
		/// offsets; for _Boundary those are the trailing "--\r\n".
		/// </summary>
		private long InStrB_Boundary(long startpos, byte[] targetarr, ref bool iscloseboundary, long endpos, byte[] inpBoundary){
			iscloseboundary = false;
			int lenb=inpBoundary.Length;
			long top;
			
			if(endpos!=-1){
				if(endpos - startpos < lenb)
					return -1;
				top=endpos-lenb;
			}
			else {
				top=targetarr.Length-lenb;
			}

			if(startpos>top)
				return -1;

			for( long i=startpos; i<=top; i++ ){
				if(this._OptimizeBoundarySeach){
				
				// With D leading dashes (D at least 4), a non-dash at offset D-1 rules out a match
				// of the "\r\n--" form starting anywhere from i to i+D-3, so the loop jumps D-2
				// positions: for D=6, a miss at i+5 moves the next try to i+4.
				if(targetarr[i+_DeficesInBoundary -1]!= _Defis){
					i+=_DeficesInBoundary -3;
					continue;
				}
				}
				int count=0;
				long lenbaj=lenb-1;
				for(long j=0; j<=lenbaj; j++){
					if(targetarr[i+j] != inpBoundary[j]){
						break;
					}
					count++;
				}

				if(count == lenb){
					//search for close boundary
					if(endpos!=-1 && i+lenbaj+4 < endpos || endpos==-1 && i+lenbaj+4 < targetarr.Length){
						if (targetarr[i+lenbaj+1] == _CloseBoundary[(lenbaj+1)] &&
							targetarr[i+lenbaj+2] == _CloseBoundary[(lenbaj+2)] &&
							targetarr[i+lenbaj+3] == _CloseBoundary[(lenbaj+3)] &&
							targetarr[i+lenbaj+4] == _CloseBoundary[(lenbaj+4)]) {
							iscloseboundary = true;	
						}
					}
					return i;
				}
			}
			return -1;		
		}


		/// <summary>
		/// Reports whether the valid data ends with a leading piece of _Boundary, longest piece
		/// first: pass k compares the last L-k bytes with the first L-k boundary bytes, L being the
		/// boundary length. With "\r\n--x" (L=5), data ending in "\r\n-" matches at k=2. A buffer
		/// shorter than L starts at a k that keeps the comparison inside it.
		/// </summary>
		private bool IsPartOfBoundaryAtEndofTempBuff(){
			
			long startpos = _TempBuffEndPos  - _Boundary.Length;
			long i;
			int counter = 0;
			if(startpos<0){
				counter = (int)(-startpos);
			}

			for(i=counter; i<_Boundary.Length; i++){
				int count=0;
				for(int j=0; j< (_Boundary.Length - counter) ; j++){
					//compare the start of boundary
					if(_TempBuff[startpos+counter+j] != _Boundary[j]){
						break;
					}
					count++;
				}
				if(count == (_Boundary.Length - counter)){
					return true;
				}
				counter++;
			}

			return false;
	
		}
	
		/// <summary>
		/// Returns the first offset at or after startpos where searcharr fits entirely before
		/// endpos (-1 for the array end), or -1.
		/// </summary>
		private long InStrB(long startpos, byte[] targetarr, byte[] searcharr, long endpos){
			long top;
			if(endpos!=-1)
				top=endpos-searcharr.Length;
			else {
				top=targetarr.Length-searcharr.Length;
			}
			
			
			if(startpos>top)
				return -1;

			for(long i=startpos; i<=top; i++){

				int count=0;
				for(long j=0; j<searcharr.Length; j++){
					if(targetarr[i+j] != searcharr[j]){
						break;
					}
					count++;
				}
				if(count == searcharr.Length){
					return i;
				}
			}
			return -1;
		}
		/// <summary>
		/// Counts only the leading dash bytes, stopping at the first other byte.
		/// </summary>
		private int CountDefisesinBoundary(byte[] Bound){
			int count=0;
			for(int i=0; i< Bound.Length; i++){
				if(Bound[i]==_Defis)
					count++;
				else
					return count;

			}
			return count;
		}

		/// <summary>
		/// Walks the CRLF-terminated lines between startpos and endpos and keeps the first name,
		/// filename and Content-Type values seen. A null filename afterwards marks the part as a
		/// form field rather than a file.
		/// </summary>
		private PartHeader GetPartHeader(byte[] head, long startpos, long endpos){
			PartHeader headerval=new PartHeader();
			headerval._partName = null;
			headerval._partFilename = null;
			headerval._partContentType = null;


			int pos=-1;
			for(long i=GetNextLine(head, startpos, endpos); i!=-1; i=GetNextLine(head, startpos, endpos)){
				
				// ProccesHeader passes the offset of the CRLF that ends the delimiter line, so the
				// first line found is empty and skipped.
				if( (i-startpos) > 0 ){
				
				string headcontent=_encoding.GetString(head,(int)(startpos), (int)(i-startpos));
				
				if (headerval._partName==null)
					headerval._partName=ExractValueFromHeader(headcontent, "name");

				if (headerval._partFilename==null)
					headerval._partFilename=ExractValueFromHeader(headcontent, "filename");

				if (headerval._partContentType==null){
					// Content-Type is matched case-insensitively and its value is everything after
					// the next colon, trimmed.
					if((pos=headcontent.ToUpper().IndexOf("CONTENT-TYPE"))!=-1){
						pos = headcontent.IndexOf(":", pos);
						if(pos != -1){
							if(pos+1 < headcontent.Length)							
								headerval._partContentType=headcontent.Substring(pos+1).Trim();
						}
					}								   
				}

				}
				// Steps past the CR LF pair to the next line.
				startpos=i+2;
			}
			return headerval;
		}

		/// <summary>
		/// Offset of the next CR LF pair at or after startpos that lies wholly before endpos, or
		/// -1.
		/// </summary>
		private long GetNextLine(byte[] head, long startpos, long endpos){
			for(long i=startpos; i<endpos-1; i++){
				if(head[i]==13 && head[i+1]==10)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Finds name=" case-insensitively and returns the text up to the next quote, or null if
		/// either is missing; the first occurrence in the line is used and no escaping is handled.
		/// </summary>
		private string ExractValueFromHeader(string headcontent, string name){
			string tochek, valstring, boundary;
			tochek = name.ToUpper()+"=\"";
			int i=headcontent.ToUpper().IndexOf(tochek,0);
			if(i==-1)
				return null;

			boundary="\"";
			i=i+tochek.Length;
			int j= headcontent.IndexOf(boundary,i);
			if(j==-1)
				return null;

			valstring=headcontent.Substring(i, j-i);
			return valstring;
		}

		/// <summary>
		/// The first delimiter has no CRLF before it. Later ones own the CRLF that ends the
		/// previous part's data, so that CRLF never reaches a file or a field value.
		/// </summary>
		private  void InitBoundaries(){
			string boundary;
			if(!IsSimulateRequest){
				boundary = GetBoundary(_app.Context.Request);
			}
			else
			{
				boundary = SimulateBoundary;
			}
			_FirstBoundary = StrToByteArray("--"+boundary);
			_Boundary = StrToByteArray("\r\n--"+ boundary);
			_CloseBoundary = StrToByteArray("\r\n--"+ boundary+"--\r\n");
			
			// The dash skip is used only when '-' is one byte in the request encoding and the
			// delimiter starts with at least four dashes.
			byte[] testarr = StrToByteArray("-");
			if(testarr.Length == 1){
				_Defis = testarr[0];
				_DeficesInBoundary=CountDefisesinBoundary(StrToByteArray("--"+boundary));
				if(_DeficesInBoundary >= 4)
					_OptimizeBoundarySeach = true;
			}
		}

		/// <summary>
		/// Resets the shared progress for a new request; TotalBytes is the declared content length.
		/// </summary>
		private void InitProgressState(){
			_UploadProgress._UploadedBytes=0;
			_UploadProgress._ReadSinseLastTime=0;
			_UploadProgress._StartTime=System.DateTime.Now;
			_UploadProgress._LastTime=System.DateTime.Now;
			_UploadProgress._CurrentFileName="";
			_UploadProgress._Status = UploadState.Uploading;
			_UploadProgress._TimeSinseLastTime=_UploadProgress._LastTime.Subtract(_UploadProgress._StartTime);
			_UploadProgress._SecondsDone=0;
			_UploadProgress._TotalBytes = _ContentLength;
		}
	
		/// <summary>
		/// About every 900 ms, the bytes read since the last sample go to SetReadSinseLastTime and
		/// the count restarts; TimeSinseLastTime records the length of that interval.
		/// </summary>
		private void SetProgressState(long counter){
			_UploadProgress._UploadedBytes=counter;
			if(System.DateTime.Now.Subtract(_UploadProgress._LastTime).TotalMilliseconds >= 900){
				_UploadProgress._TimeSinseLastTime=System.DateTime.Now.Subtract(_UploadProgress._LastTime);
				_UploadProgress._LastTime=System.DateTime.Now;
				_UploadProgress.SetReadSinseLastTime(_ReadSinseLastTime);
				_ReadSinseLastTime = 0;
			}
			_UploadProgress._SecondsDone=(double)System.DateTime.Now.Subtract(_UploadProgress._StartTime).TotalSeconds;
		}

		/// <summary>
		/// Tries fresh GUID names until one does not exist yet; tempFolderPath must already end
		/// with a separator.
		/// </summary>
		internal static string GenerateTempFileName(string tempFolderPath){
			string newtempfile = "";
			do{
				string uniq = Guid.NewGuid().ToString();
				newtempfile = tempFolderPath + uniq +".tmp";
			}while (System.IO.File.Exists(newtempfile));
			return newtempfile;
		}
	
		/// <summary>
		/// Registers an UploadedFile under the field name, lets the handler decide whether to keep
		/// it, and opens the temp file only when both the request and the handler allow writing. A
		/// rejected file has no stream; AddToFile tests _WriteFiles and _WriteCurrentFile before it
		/// touches _fs.
		/// </summary>
		private void NewFileFound(PartHeader headervalues){
			UploadModule.AddDebugInfo("Found file: "+headervalues._partFilename, _id);

			_UploadProgress._CurrentFileName = headervalues._partFilename;
			_currentFileLength = 0;
			_UploadProgress._CurrentFileUploadedBytes=0;
			_fClass 			    = new UploadedFile();
			_fClass._ClientFilePath = headervalues._partFilename;
			_fClass._IsComplete     = false;
			_fClass._FieldName      = headervalues._partName;
			_fClass._ContentType    = headervalues._partContentType; 
			_fClass._TempFileName   = GenerateTempFileName(_TempFolderPath);
			_UploadProgress._Files.AddFile(_fClass._FieldName, _fClass);

			_WriteCurrentFile = true;
			if(_uploadHandle!=null){
				_WriteCurrentFile = _uploadHandle.NewFileFound(_fClass, _hInfo);
			}

			if(_WriteFiles && _WriteCurrentFile){
				UploadModule.AddDebugInfo("File will be saved on disk", _id);

				// The stream buffer is bufferSize, but never below 4096 bytes.
				int chunksize;
				if(_chunksize > 4096)
					chunksize = _chunksize;
				else
					chunksize = 4096;
				_fClass._fs			= new FileStream(_fClass._TempFileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, chunksize);
				_fClass._w  		= new BinaryWriter(_fClass._fs);
				_fClass._w.BaseStream.Position = 0;
			}
			else{
				UploadModule.AddDebugInfo("File rejected.", _id);
				_fClass._Rejected = true;
			}

		}

		/// <summary>
		/// Fixes the file's length and closes its streams, then nulls them so later
		/// CloseCurrentFileStream calls skip this file, and finally notifies the handler.
		/// </summary>
		private void EndFileFound(){

			_fClass._ContentLength = _currentFileLength;
			UploadModule.AddDebugInfo("End of file found: "+_fClass._ClientFilePath+" ("+_fClass._ContentLength+")", _id);
			
			CloseCurrentFileStream();

			_fClass._IsComplete     = true;      
			_fClass._fs	= null;
			_fClass._w = null;
			_UploadProgress._UploadedFilesCount++;
			if(_uploadHandle!=null)
			{
				_uploadHandle.EndFileFound(_fClass, _hInfo);
			}
			_UploadProgress._CurrentFileName = "";
			_UploadProgress._CurrentFileUploadedBytes = 0;
		}

		/// <summary>
		/// Copies into a new array of the same element type, truncating or zero-filling to newSize.
		/// </summary>
		private static Array Resize(Array array, long newSize){

			Type elementType = array.GetType();
			Array newArray = Array.CreateInstance(elementType.GetElementType(), (int)newSize);
			Array.Copy(array, newArray, Math.Min(newArray.Length, array.Length));

			return newArray;
		}

		/// <summary>
		/// Grows the array with 2000 spare bytes to cut reallocations: with 0 of 0 bytes used,
		/// adding 150 makes it 2150 long.
		/// </summary>
		private void AddToFormBody(byte[] srcArray ,long startIndex, long count){
			if(_FormBody.Length < _FormBodyEndPos + count)
				_FormBody = (byte[])Resize(_FormBody,  _FormBodyEndPos+count + 2000);

			Array.Copy(srcArray, (int)startIndex, _FormBody, (int)_FormBodyEndPos, (int)count);
            _FormBodyEndPos += count;
		}
		/// <summary>
		/// Every byte is counted even when it is not written, so length and progress stay right for
		/// rejected files; the handler gets its own copy of the bytes.
		/// </summary>
		private void AddToFile(byte[] srcArray, long startIndex, long count){
			if (_WriteFiles && _WriteCurrentFile && _fClass._fs.CanWrite){
                _fClass._w.Write(srcArray, (int)startIndex, (int)count);
			}
			_currentFileLength += count;
			_UploadProgress._CurrentFileUploadedBytes=_currentFileLength;

			if(_uploadHandle!=null)
			{
				byte[] write_buff = new byte[(int)count];
				Array.Copy(srcArray, (int)startIndex, write_buff, 0, (int)count);
				_uploadHandle.WriteChunk(write_buff, _hInfo);			
			}
		}

		/// <summary>
		/// True after CancelUpload, or after a zero-byte read in GetChunk, has set the status.
		/// </summary>
		private bool IsCancelled(){
			if (_UploadProgress!=null){
				if(_UploadProgress._Status == UploadState.Cancelled || _UploadProgress._Status == UploadState.ConnectionClosed)
					return true;
			}
			return false;
		}
		/// <summary>
		/// Called only once everything up to _TempBuffEndPos has been forwarded, so dropping the
		/// positions loses no data; the array itself is reused.
		/// </summary>
		private void ClearTempBuff(){
			_TempBuffSearchPos = 0;
			_LastWritePos = 0;
			_TempBuffEndPos = 0;
		}

		/// <summary>
		/// Copies the raw delimiter and header bytes into the form body so it stays a valid
		/// multipart body. A file part's bytes go to disk, and a short note takes their place; an
		/// empty filename, as from a file input left empty, gets no note. For a field, the start
		/// offset of the value that follows is recorded.
		/// </summary>
		private void ProccesHeader(long PosStartOfHeader){

			_HeaderValues=GetPartHeader(_TempBuff, PosStartOfHeader, _PosEndOfHeader);
			if(_HeaderValues._partFilename != null){//file
				NewFileFound(_HeaderValues);
				
				AddToFormBody(_TempBuff, _PosBoundary, _PosEndOfHeader - _PosBoundary);

				if(_HeaderValues._partFilename!=""){
					string sFile = string.Format("The original file is in the temp folder. Full path of the file: {0}", _fClass._TempFileName);
					if(!_WriteFiles || !_WriteCurrentFile){
						sFile = string.Format("The original file was not saved.", "Maximum request length exceeded.");
					}
					byte[] fileNote = StrToByteArray(sFile);
					AddToFormBody( fileNote, 0, fileNote.Length);
				}
			}
			else{
				AddToFormBody(_TempBuff, _PosBoundary, _PosEndOfHeader - _PosBoundary);
				_formFieldValueStartPos = _FormBodyEndPos;
			}
		}

		/// <summary>
		/// The value runs from the recorded start to the form body's end. The CRLF before the next
		/// delimiter is not in it, and TrimEnd also removes any other trailing whitespace.
		/// </summary>
		private void EndFormFieldFound(){
			if(_FormBodyEndPos >= _formFieldValueStartPos && _formFieldValueStartPos!=0){
				if(_HeaderValues._partName!=null){
					string val = _encoding.GetString(_FormBody ,(int)(_formFieldValueStartPos), (int)(_FormBodyEndPos - _formFieldValueStartPos));
						string val1=val.TrimEnd(null);
						
						_UploadProgress._FormFields.Add(_HeaderValues._partName, val1);
						if(_uploadHandle!=null){
							_uploadHandle.FormFieldFound(_HeaderValues._partName, val1, _hInfo);
						}
				}
				_formFieldValueStartPos = 0;
			}
		}


		/// <summary>
		/// Called once the next delimiter is known: forwards the bytes between _LastWritePos and
		/// the delimiter, finishes the part and clears the header so the next part starts fresh.
		/// </summary>
		private void FinishAfterBoundary(){
			if(_HeaderValues._partFilename!=null){ //file
				//write the remainder
				if(_PosBoundary - _LastWritePos > 0){
					AddToFile(_TempBuff, _LastWritePos, _PosBoundary-_LastWritePos);
				}
				EndFileFound();
			}
			else { 
				//write the remainder
				if(_PosBoundary - _LastWritePos > 0){
					AddToFormBody(_TempBuff, _LastWritePos, _PosBoundary-_LastWritePos);
				}
				EndFormFieldFound();
			}
			_HeaderValues=new PartHeader();		
		}

		/// <summary>
		/// The first call takes the preloaded body, which can be empty; later calls read up to
		/// _chunksize bytes, shrinking it for the last chunk. With 10000 bytes declared, 8192
		/// counted and a size of 4096, the size becomes 1808. Once every declared byte is counted,
		/// the size drops to 0 and the call returns false, which ends the parse loop.
		/// </summary>
		bool GetChunk(){
			if(!_PreloadWasRead && !IsSimulateRequest){
                _data = _UploadProgress._WorkerRequest.GetPreloadedEntityBody();
                if (_data == null)
					_data = new byte[0];

				_read = _data.Length;
				_PreloadWasRead = true;
			}
			else{
				if(_data.Length!=_chunksize){
					//necessarily need it for last chunk of data
					_data = new byte[_chunksize];									
				}
				if(_counter+_chunksize > _ContentLength){
					_chunksize = (int)(_ContentLength-_counter);
				}
				if(_chunksize == 0){//that never happen
					return false;
				}

				if(IsSimulateRequest){
					Array.Copy(SimulateRequestArray, (int)_counter,  _data, 0, _chunksize);
					_read = _chunksize;
				}			
				else
					_read = _UploadProgress._WorkerRequest.ReadEntityBody(_data, _chunksize);

				// A zero-byte read means the client stopped sending; the Cancelled status makes
				// OnEndReadRequest treat the upload as cancelled.
				if(_read==0){
					_UploadProgress._Status = UploadState.Cancelled;
					UploadModule.AddDebugInfo("End reading EntityBody from request stream.", _id);
					return false;
				}

				// When a bandwidth limit is set, reading is throttled by the number of bytes just
				// read.
				if(_UploadProgress._bwc.IsLimit){
					_UploadProgress._bwc.Limit(_read);
				}
			}
			_counter += _read;
			_ReadSinseLastTime += _read;

			SetProgressState(_counter);

			return true;
		} 

		/// <summary>
		/// Appends the latest chunk at _TempBuffEndPos, keeping room for at least 65536 bytes. An
		/// empty buffer that is too small is replaced without copying; otherwise the valid bytes
		/// are kept.
		/// </summary>
		void AddDataToTempBuff(){
			int buffLen = (int)Math.Max(_TempBuffEndPos + _read, 65536);
			if(_TempBuff.Length < buffLen){
					if(_TempBuffEndPos == 0){
						_TempBuff = new byte[buffLen];
					}
					else {
						_TempBuff = (byte[])Resize(_TempBuff, buffLen);
					}
			}

			Array.Copy( _data, 0, _TempBuff, (int)_TempBuffEndPos, (int)_read);
			_TempBuffEndPos += _read;
		}
		/// <summary>
		/// Each pass sets IsNeedToGetNewChunk, and any step that makes progress clears it. The next
		/// pass then works on the same buffer before reading more, so several small parts in one
		/// chunk are handled without extra reads.
		/// </summary>
		internal void ParseRequest(){	
		
			bool IsCloseBoundary = false;
			// A delimiter found by the streaming step is kept here for the boundary step of the
			// next pass, which saves a second search.
			long PosTestBoundary = -1;
			bool IsCurrentlyFirstReadEntityBody = true;
			bool IsNeedToSearchBoundary = false;
			bool IsNeedToSearchEndofHeader = false;
			bool IsNeedToSearchStartOfHeader = false;
			bool IsNeedToGetNewChunk = false;

			try{
				UploadModule.AddDebugInfo("ProcessUpload.ParseRequest(): start", _id);

				InitConfigVars();
				
				this._encoding = GetEncoding(_app.Context.Request);

				if(IsSimulateRequest){
					SimulateRequestArray = _encoding.GetBytes(SimulateRequest);
				}
				
				InitBoundaries();
				
				_UploadProgress._bwc = new BandwidthControl(_id, _chunksize, (int)Settings.GetValue(_id, "bandwidthLimit"));
				
				if(IsSimulateRequest){
					_ContentLength = SimulateRequestArray.Length;
				}
				
				InitProgressState();

                // A too-long request is not aborted: the body is still read and parsed, but no
                // file is written and the status is set to Rejected.
                if (!UploadModule.IsValidMaxRequestLength(_ContentLength, _id))
                {
                    _UploadProgress._Status = UploadState.Rejected;
                    _WriteFiles = false;
					_UploadProgress._lastError = new HttpException("Maximum request length exceeded.");
                }
				

				// The preloaded body is read before the loop, so the first pass searches it
				// without a new read.
				GetChunk();
				AddDataToTempBuff();
				
				UploadModule.AddDebugInfo("ProcessUpload.ParseRequest(): Preloaded bytes:"+_read, _id);
				
				while(true){
					if(IsCancelled() || _WasDisposed){
						break;
					}
					
					if(IsNeedToGetNewChunk){
						if(!GetChunk()){
							break;
						}
						AddDataToTempBuff();
					}
					IsNeedToGetNewChunk = true;
					
					
					
					// The first delimiter lacks the leading CRLF, so it is searched for with
					// _FirstBoundary; until it is found, every pass reads another chunk.
					if(IsCurrentlyFirstReadEntityBody){
						long PosTestBoundary1 = InStrB_Boundary(_TempBuffSearchPos, _TempBuff, ref IsCloseBoundary, _TempBuffEndPos, _FirstBoundary);
						if(PosTestBoundary1 != -1){
							//finded the first boundary
							_PosBoundary = PosTestBoundary1;
							IsCurrentlyFirstReadEntityBody = false;
							_TempBuffSearchPos = PosTestBoundary1 + _FirstBoundary.Length;
							IsNeedToSearchStartOfHeader = true;
							IsNeedToGetNewChunk = false;
						}
					}				
					if(IsNeedToSearchBoundary){
						long PosTestBoundary1;
						if(PosTestBoundary != -1)
							PosTestBoundary1 = PosTestBoundary;
						else
							PosTestBoundary1 = InStrB_Boundary(_TempBuffSearchPos, _TempBuff, ref IsCloseBoundary, _TempBuffEndPos, _Boundary);

						if(PosTestBoundary1 != -1){
							//finded boundary
							_PosBoundary = PosTestBoundary1;

							// Finishes the previous part with the bytes before the delimiter. On
							// the closing delimiter, the close bytes are appended to the form body
							// and parsing stops.
							FinishAfterBoundary();
							if(IsCloseBoundary){
								AddToFormBody(_CloseBoundary, 0 , _CloseBoundary.Length);
								break; //break when find close boundary				
							}
							_TempBuffSearchPos = _PosBoundary + _Boundary.Length ;
							IsNeedToSearchBoundary = false;
							IsNeedToSearchStartOfHeader = true;
							IsNeedToSearchEndofHeader = false;
							IsNeedToGetNewChunk = false;
						}
					}
					// After a delimiter, the first CRLF ends the delimiter line and the next blank
					// line ends the headers; both must be in the buffer, or the search waits for
					// more data.
					if(IsNeedToSearchStartOfHeader){
						byte[] searchArray = StrToByteArray("\r\n");
						long PosTestNextLine;
						if( (PosTestNextLine = InStrB(_TempBuffSearchPos, _TempBuff, searchArray, _TempBuffEndPos) ) != -1){
							searchArray = StrToByteArray("\r\n\r\n");
							_PosEndOfHeader = InStrB(PosTestNextLine, _TempBuff, searchArray, _TempBuffEndPos);
							if(_PosEndOfHeader != -1){

								_PosEndOfHeader += 4;	//skip header
								_TempBuffSearchPos = _PosEndOfHeader;
	
								IsNeedToSearchEndofHeader = true;
								IsNeedToSearchBoundary = true;
								IsNeedToSearchStartOfHeader = false;

								ProccesHeader(PosTestNextLine);

								// Part data starts right after the headers.
								_LastWritePos = _PosEndOfHeader;
								IsNeedToGetNewChunk = false;
							}
							else if(_TempBuffEndPos - PosTestNextLine > 1000000){//safety measures if a bug
								IsNeedToSearchEndofHeader = true;
								IsNeedToSearchBoundary = true;
								IsNeedToSearchStartOfHeader = false;
							}
						}
						else if(_TempBuffEndPos - _TempBuffSearchPos > 1000000){//safety measures if a bug
							IsNeedToSearchEndofHeader = true;
							IsNeedToSearchBoundary = true;
							IsNeedToSearchStartOfHeader = false;
						}
					}
					PosTestBoundary = -1;
					// Streams part data without holding it all in memory. The search here runs
					// only after progress in this pass; otherwise the boundary step has just
					// searched the same bytes.
					if(IsNeedToSearchEndofHeader){
						if(_TempBuffEndPos - _LastWritePos  > 0 ){
							//optimize the search
							if(!IsNeedToGetNewChunk){
								PosTestBoundary = InStrB_Boundary(_TempBuffSearchPos, _TempBuff, ref IsCloseBoundary, _TempBuffEndPos, _Boundary);
							}

							if(PosTestBoundary == -1){
							//optimize big files
								if(IsPartOfBoundaryAtEndofTempBuff()) {
									if(_TempBuffEndPos - _LastWritePos <= Math.Max(10000000, _chunksize*3)) {
										continue;//do not write the file if it is needed to search the boundary into next chunks
									}
								}

								// All unwritten bytes go to the file or form body, and the buffer
								// starts empty for the next chunk, so searches never rescan
								// written data.
								if(_HeaderValues._partFilename!=null){
									AddToFile(_TempBuff, _LastWritePos, _TempBuffEndPos - _LastWritePos);
								}
								else{
									AddToFormBody(_TempBuff, _LastWritePos, _TempBuffEndPos - _LastWritePos);
								}
								ClearTempBuff();
							}
						}
					}
				}
				// Without a closing delimiter, as with a cut-off or cancelled body, the close
				// bytes are still appended so the form body ends properly.
				if(!IsCloseBoundary){
					AddToFormBody(_CloseBoundary, 0 , _CloseBoundary.Length);
				}

				if(!IsCancelled() && !_WasDisposed)
				{
					// passForm decides whether the rebuilt body, cut to its used length, or an
					// empty one reaches the worker request.
					if((bool)Settings.GetValue(_id, "passForm")){
						_FormBody = (byte[])Resize(_FormBody, (int)_FormBodyEndPos);
					}
					else{
						_FormBody = new byte[0];
					}
					UploadModule.AddDebugInfo("ProcessUpload.ParseRequest(): Pass to Worker Request FormBody. Length="+_FormBody.Length, _id);
					Common.SetFormBodyAtWorkerRequest(_UploadProgress._WorkerRequest, _FormBody, _app);
				}
				else{
					// A cancelled or disposed parse always hands over an empty body.
					_FormBody = new byte[0];
					Common.SetFormBodyAtWorkerRequest(_UploadProgress._WorkerRequest, _FormBody, _app);
				}

			}
			catch(Exception ex){
				// Errors after a cancel or dispose are dropped. Otherwise the partial file is
				// deleted and the status set to Error; unless the handler's ParseError returns
				// false, a wrapping exception is thrown, which skips OnEndReadRequest below.
				if(!IsCancelled() && !_WasDisposed){
					UploadModule.AddDebugInfo("ProcessUpload.ParseRequest(): Exception: "+ex.ToString(), _id);
					SetEndTime();
					bool pass = true;
					if(_uploadHandle!=null){
						pass = _uploadHandle.ParseError(ex, _hInfo);
					}
					CloseAndDeleteCurrentFile();
					_UploadProgress._Status = UploadState.Error;
					_UploadProgress._lastError = ex;
					Exception newEx = new Exception("ProcessUpload exception catch: " +ex.Message, ex);		
					if(pass)
						throw newEx;

				}
			}

			SetEndTime();
			OnEndReadRequest();

		}//End of ParseRequest

		void SetEndTime(){
			_UploadProgress._EndTime = DateTime.Now;
		}
		/// <summary>
		/// Closes the current file and settles the final status; Complete requires both an
		/// uncancelled upload and a connected client.
		/// </summary>
		void OnEndReadRequest(){
			
			CloseCurrentFileStream();
			if(_UploadProgress!=null && _UploadProgress._WorkerRequest!=null){
				//IsClientConnected - true - the upload is complete successfuly
                
                // A cancelled, rejected or failed upload keeps its status; only one still running can complete.
                if (!IsCancelled() && _UploadProgress._WorkerRequest.IsClientConnected())
				{
					_UploadProgress._UploadComplete = true;
                    if (_UploadProgress._Status != UploadState.Rejected && _UploadProgress._Status != UploadState.Error)
                        _UploadProgress._Status = UploadState.Complete;
				}
				else{
					// Reading has still ended: ConnectionClosed is kept, any other status becomes
					// Cancelled, and the handler is told.
					_UploadProgress._UploadComplete = true;
					if(_UploadProgress._Status != UploadState.ConnectionClosed)
						_UploadProgress._Status = UploadState.Cancelled;
					if(_uploadHandle!=null){
					    _uploadHandle.CancelRequest(_hInfo);
				    }
                }
			}
		}


		/// <summary>
		/// Closes the writer and the stream separately and ignores errors, so it can run again
		/// after EndFileFound has closed and nulled them.
		/// </summary>
		void CloseCurrentFileStream()
		{
			try{
                if (this._fClass != null && this._fClass._w != null)
					this._fClass._w.Close();
			}catch{}

			try{
                if (this._fClass != null && this._fClass._fs != null)
					this._fClass._fs.Close();
			}catch{}
		}
		/// <summary>
		/// Only the current file is removed; files already finished stay until _Files is disposed.
		/// </summary>
		void CloseAndDeleteCurrentFile()
		{
			CloseCurrentFileStream();

			try{
				if(this._fClass!=null && File.Exists(this._fClass._TempFileName))
					File.Delete(this._fClass._TempFileName);
			}catch{}

		}

		/// <summary>
		/// Sets the status that ParseRequest checks at the top of each pass and removes the current
		/// temp file. When asked, it also disposes all collected files and closes the connection,
		/// the latter last.
		/// </summary>
		internal void CancelUpload(bool closeConnection, bool deleteFiles){
			UploadModule.AddDebugInfo("ProcessUpload.CancelUpload()", _id);
			if(closeConnection)
				_UploadProgress._Status = UploadState.ConnectionClosed;
			else
				_UploadProgress._Status = UploadState.Cancelled;
			
			CloseAndDeleteCurrentFile();
			
			if(deleteFiles && _UploadProgress._Files != null){
				UploadModule.AddDebugInfo("ProcessUpload.CancelUpload(): Dispose _Files", _id);
				_UploadProgress._Files.Dispose();
			}
			
			if(closeConnection){
				_UploadProgress._WorkerRequest.CloseConnection();
			}

		}
		/// <summary>
		/// Makes the loop stop at its next pass and closes any open file; the temp file itself is
		/// kept.
		/// </summary>
		internal void Dispose(){
			_WasDisposed = true;
			UploadModule.AddDebugInfo("ProcessUpload.Dispose(). Stack trace for current level: "+Environment.StackTrace, _id);
			
			CloseCurrentFileStream();

		}

		/// <summary>
		/// The finalizer runs the same steps as Dispose.
		/// </summary>
		~ProcessUpload () {
			Dispose();
		}
		

	}
}
