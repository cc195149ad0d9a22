using System;
using System.Web;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;

namespace GalriTor.PowUpload
{
	/// <summary>
	/// Uploaded file.
	/// </summary>
	public class UploadedFile
	{
			#region "internal variables"
	
			internal FileStream _fs = null;
			internal BinaryWriter _w = null;

			internal long _ContentLength = 0;
			internal string _ContentType = "";
			internal string _FieldName = "";
			internal string _TempFileName = "";
			internal string _ClientFilePath = "";
			internal bool _CanDelete = true;
			internal bool _Rejected = false;
			internal bool _IsComplete = false;
			
			private bool _ImageWasRead = false;
			private bool _IsImage = false;
			private int _ImgWidth = 0;
			private int _ImgHeight = 0;
			private Stream _InputStream = null;
			private object _CustomData = null;

			#endregion

			/// <summary>
			/// Gets or sets a context for the file.
			/// </summary>
			/// <remarks>
			/// <para>This object can be used for binding your data with the file object after file upload. (for example, you can set an instance of some object)</para>
			/// </remarks>
			public object CustomData
			{
				get
				{
					return _CustomData;
				}
				set
				{
					_CustomData = value;
				}
			}

			#region "constructors"
			internal UploadedFile()
			{
			}
			#endregion

			#region "public methods and functions"

			/// <summary>
			/// Gets whether the file has been rejected.
			/// </summary>
			/// <value>True - if the file has been rejected (because of extension or PowUpload security).</value>
			public bool Rejected
			{
				get
				{
					return _Rejected;
				}
			}

			
			/// <summary>
			/// Gets the length of the file in bytes.
			/// </summary>
			/// <value>Length of the file in bytes, -1 if the file was rejected.</value>
			public long ContentLength {get{return _ContentLength;}}

			/// <summary>
			/// Gets the file content type.
			/// </summary>
			/// <value>Content type of the file.</value>
			public string ContentType {get{return _ContentType;}}

			/// <summary>
			/// Gets the field name.
			/// </summary>
			/// <value>Name of the field which has been used to upload file.</value>
			public string FieldName {get{return _FieldName;}}

			/// <summary>
			/// Gets the name of the temporary file name.
			/// </summary>
			/// <value>Name of the file which is stored in the location set 
			/// in the <see cref="PowUploadConfiguration.TempPath">TempPath</see> property.</value>
			public string TempFileName {get{return _TempFileName;} 
					set{_TempFileName = value;}}

			/// <summary>
			/// Gets the path to the file on the client computer.
			/// </summary>
			/// <value>Path to the file on the client (set in the form in the web browser).</value>
			public string ClientFilePath {get{return _ClientFilePath;}}

			/// <summary>
			/// Gets the safe name (without the path) of the file on the client computer.
			/// </summary>
			/// <value>Safe file name without the path (ex. "MyFile.jpg").</value>
			public string SafeFileName
			{
				get
				{
					// GetSafeName dereferences its argument, so null or empty is answered here
					// with "".
					if(_ClientFilePath != null && _ClientFilePath != "")
					{
						return GetSafeName(_ClientFilePath);
					}
					else
					{
						return "";
					}
				}
			}

			
			/// <summary>
			/// Gets the file extension.
			/// </summary>
			/// <value>Extension of the file (empty if no extension).</value>
			/// <remarks>
			///		<para>In ASP.NET you only can use simple names for files (in form "AAA" or "AA_AA"; except - and ; in ASP.NET). 
			///		Don't use spaces and dots (.) in element name of the 
			///		<see cref="PowUpload">PowUpload control</see> to set the correct file extension</para>
			/// </remarks>
			public string Extension
			{
				get
				{
					if(_ClientFilePath != "" && _ClientFilePath != null)
					{
						try
						{
							// Returns the last extension with its dot: "photo.tar.gz" gives ".gz",
							// and a name without a dot gives "".
							return Path.GetExtension(GetSafeName(_ClientFilePath));
						}
						catch
						{
						}
					}
					return "";
				}
			}

			/// <summary>
			/// Gets the image width.
			/// </summary>
			/// <value>Width of the file if it is an image, otherwise zero.</value>
			public int ImageWidth
			{
				get
				{
					// Reading dimensions from a partly written temp file would cache wrong values
					// for good, since SetImgParams runs only once.
					if(!_IsComplete)
					{
						throw new Exception("Method or property can't be executed while file upload not complete!");
					}

					SetImgParams();
					return _ImgWidth;
				}
			}

			/// <summary>
			/// Gets the image height.
			/// </summary>
			/// <value>Height of the file if it is an image, otherwise zero.</value>
			public int ImageHeight
			{
				get
				{
					if(!_IsComplete)
					{
						throw new Exception("Method or property can't be executed while file upload not complete!");
					}

					SetImgParams();
					return _ImgHeight;
				}
			}

			/// <summary>
			/// Gets whether the file is an image.
			/// </summary>
			/// <value>True - if the file is an image, otherwise false.</value>
			public bool IsImage
			{
				get
				{
					if(!_IsComplete)
					{
						throw new Exception("Method or property can't be executed while file upload not complete!");
					}

					SetImgParams();
					return _IsImage;
				}
			}

			/// <summary>
			/// Gets whether the file upload is complete.
			/// </summary>
			/// <value>True - if the upload is complete (file saved to the temp location).</value>
			public bool IsComplete
			{
				get
				{
					return _IsComplete;
				}
			}


			/// <summary>
			/// Gets the file name.
			/// </summary>
			/// <value>Path to the file on client.</value>
			/// <remarks>
			/// <para>Due to the security reasons please use <see cref="SafeFileName">SafeFileName</see> property to get the file name only (<b>without the path</b>).</para>
			/// </remarks>
			public string FileName
			{
				get
				{
					return _ClientFilePath;
				}
			}

			/// <summary>
			/// Gets MD5 hash of the file.
			/// </summary>
			/// <remarks>
			/// <para>You can use this method to check duplicate files.</para>
			/// <para>This operation can have influence on performance (MD5 counting).</para>
			/// </remarks>
			public string GetHashMD5()
			{
				if(!_IsComplete)
				{
					throw new Exception("Method or property can't be executed while file upload not complete!");
				}

				if(_TempFileName != null && _TempFileName != "")
				{
					try
					{
						System.Text.StringBuilder sb = new System.Text.StringBuilder();

						System.Security.Cryptography.MD5 md5Hasher = new System.Security.Cryptography.MD5CryptoServiceProvider();

						// Open file for reading
						FileStream fileStream = new FileStream(_TempFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

						byte[] hashValue = null;

						try
						{
							hashValue = md5Hasher.ComputeHash(fileStream);
						}
						finally
						{
							fileStream.Close();
						}



						if(hashValue != null)
						{
							foreach(System.Byte x in hashValue)
							{								
								// Two lowercase hex digits per byte, so the 16-byte MD5 result
								// becomes a 32-character string.
								sb.Append(String.Format("{0:x2}", x));
							}
						}

						string x2 = sb.ToString();


						return x2;
					}
					catch
					{
						return null;
					}
				}
				else
				{
					return null;
				}
			}

			/// <summary>
			/// Gets input stream for the file.
			/// </summary>
			public Stream InputStream
			{
				get
				{
					// After SaveAs has moved the temp file away, File.Exists fails here and the
					// property returns null.
					if(_Rejected || _ClientFilePath == null || _ClientFilePath == "" || File.Exists(_TempFileName) == false)
					{
						return null;
					}

					// open read stream
					if(_InputStream == null && _IsComplete == true)
					{
						// Once the upload is complete the file is opened with FileMode.Open
						// defaults, which is read/write access. The stream is cached, so later
						// calls return this same instance.
						_InputStream = new FileStream(_TempFileName, FileMode.Open);
					}
					else if(_InputStream == null && _IsComplete == false)
					{
						// A read stream opened before the upload completes must share write access
						// with the writer still filling the temp file. Without FileShare.ReadWrite
						// one of the two opens fails.
						_InputStream = new FileStream(_TempFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); 
					}

					return _InputStream;
				}
			}

			/// <summary>
			/// Closes the input stream.
			/// </summary>
			public void CloseInputStream()
			{
				if(_InputStream != null)
				{
					_InputStream.Close();
					_InputStream = null;
				}
			}



			/// <summary>
			/// Copies the file to the specified location.
			/// </summary>
			/// <param name="filename">New file name.</param>
			/// <param name="overwrite">True - to overwrite file.</param>
			public void CopyTo(string filename, bool overwrite)
			{
				if(_TempFileName != null && _TempFileName != "")
				{
					if(_ClientFilePath == null || _ClientFilePath == "")
					{
						throw new IOException("The client file path is empty (the file was not selected in the form). You cannot run this method.");
					}

					// if overwrite - delete file
					if(overwrite == true)
					{
						if(File.Exists(filename) == true)
						{
							File.Delete(filename);
						}
					}
					else
					{
						if(File.Exists(filename) == true)
						{
							throw new IOException(string.Format("File {0} already exists.", filename));
						}
					}

					// copy file to destination
					File.Copy(_TempFileName, filename);
				}
			}

			/// <summary>
			/// Copies the file to the specified location.
			/// </summary>
			/// <param name="filename">New file name.</param>
			public void CopyTo(string filename)
			{
				CopyTo(filename, false);
			}


			/// <summary>
			/// Saves the file to the specified location.
			/// </summary>
			/// <param name="filename">New file name.</param>
			/// <param name="overwrite">True - to overwrite file.</param>
			public void SaveAs(string filename, bool overwrite)
			{
				if(!_IsComplete)
				{
					throw new Exception("Method or property can't be executed while file upload not complete!");
				}

				if(_ClientFilePath == null || _ClientFilePath == "")
				{
					throw new IOException("The client file path is empty (the file was not selected in the form). You cannot run this method.");
				}

				// an open input stream would hold the temp file
				CloseInputStream();

				// if overwrite - delete file
				if(overwrite == true)
				{
					if(File.Exists(filename) == true)
					{
						File.Delete(filename);
					}
				}
				else
				{
					if(File.Exists(filename) == true)
					{
						throw new IOException(string.Format("File {0} already exists. Set the overwrite parameter to \"true\" to overwtite the file.", filename));
					}
				}

				// move file to destination
				File.Move(_TempFileName, filename);
			}


			/// <summary>
			/// Saves the file to the specified location.
			/// </summary>
			/// <param name="filename">New file name.</param>
			public void SaveAs(string filename)
			{
				SaveAs(filename, false);
			}

			#endregion

			#region "private methodes"

			private void SetImgParams()
			{
				// The result is cached after the first attempt, whether it succeeded or failed. A
				// rejected file is never opened and reports zero size and IsImage false.
				if(_ImageWasRead || _Rejected)
				{
					return;
				}

				Image img = null;
				Stream imgStream = null;

				try
				{
					// Read through a FileStream: the host maps the "\" in the temp path for
					// managed file access (MONO_IOMAP), but not for a path handed to the native
					// image loader.
					imgStream = new FileStream(_TempFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					img = Image.FromStream(imgStream);
					_ImgHeight = img.Height;
					_ImgWidth = img.Width;
					_IsImage = true;
				}
				catch
				{
					_ImgHeight = 0;
					_ImgWidth = 0;
					_IsImage = false;
				}
				finally
				{
					_ImageWasRead = true;
					if(img != null)
					{
						// The image keeps its stream in use until it is disposed. Without this,
						// SaveAs and Dispose could not move or delete the temp file.
						img.Dispose();
					}
					if(imgStream != null)
					{
						imgStream.Close();
					}
				}
			}
			#endregion

			#region "static methods and functions"

			/// <summary>
			/// Gets the safe file name.
			/// </summary>
			/// <param name="filepath">Path to the file.</param>
			/// <returns>Safe name of the file (without the path).</returns>
			public static string GetSafeName(string filepath)
			{
				// remove path
				
				// find path start
				int lastBackLashPos = filepath.LastIndexOf("\\");
				int lastSlashPos = filepath.LastIndexOf("/");

				// remove path name
				string filename = "";
				// Whichever separator appears last wins, so mixed paths work. "a/b\c.txt" and
				// "a\b/c.txt" both give "c.txt".
				if(lastBackLashPos == -1 && lastSlashPos == -1)
				{
					filename = filepath;
				}
				else if(lastBackLashPos > lastSlashPos)
				{
					filename = filepath.Substring(lastBackLashPos + 1, filepath.Length - lastBackLashPos - 1);
				}
				else
				{
					filename = filepath.Substring(lastSlashPos + 1, filepath.Length - lastSlashPos - 1);
				}

				// remove bad chars, check max file length

				char[] myInvalidPathChars = Path.InvalidPathChars;
				// Path.InvalidPathChars leaves out '?', '*', ':' and the separators, so these are
				// added by hand. A drive prefix is therefore squeezed rather than split:
				// "C:name.txt" becomes "Cname.txt".
				char[] myInvalidFileChars = {'?', '*', '\\', '/', ':'};

				char[] myInvalidChars = new Char[myInvalidPathChars.Length + myInvalidFileChars.Length]; 
				myInvalidFileChars.CopyTo(myInvalidChars, 0);
				myInvalidPathChars.CopyTo(myInvalidChars, myInvalidFileChars.Length); 

				for(int i=0; i<=myInvalidChars.Length - 1; i++)
				{
					// Remove every occurrence, not just the first. Each pass of the inner loop
					// strips one character until IndexOf finds none.
					while(true)
					{
						int pos = filename.IndexOf(myInvalidChars[i]);
						if(pos != -1)
						{
							filename = filename.Remove(pos, 1);
						}
						else
						{
							break;
						}
					}
				}

				// cut name if longer then 255
				if(filename.Length > 255)
				{
					// Keep the last 255 characters so the extension survives. A name of 300
					// characters loses its first 45.
					filename = filename.Substring(filename.Length - 255, 255);
				}

				return filename;
			}

			/// <summary>
			/// Releases the resources used by the <see cref="UploadedFile">UploadedFile</see> object.
			/// </summary>
			/// <remarks>
			/// If you dispose the file object the temporary file will be removed from the disk.
			/// </remarks>
			public void Dispose()
			{
				UploadModule.AddDebugInfo("UploadedFile.Dispose(): _TempFileName=" + _TempFileName);

				// Each handle is closed in its own try block, and all of them before deletion. An
				// open handle would make File.Delete fail, and one failing Close must not skip
				// removing the temp file.
				try
				{
					if(_fs != null)
					{
						_fs.Close();
					}
				}
				catch
				{
				}

				try
				{
					if(_w != null)
					{
						_w.Close();
					}
				}
				catch
				{
				}

				try
				{
					if(_InputStream != null)
					{
						_InputStream.Close();
					}
				}
				catch
				{
				}

				try
				{
					// With _CanDelete false the temp file is left on disk.
					if(_TempFileName != null && _TempFileName != "" && _CanDelete == true)
					{
						if(File.Exists(_TempFileName))
						{
							File.Delete(_TempFileName);
						}
					}
				}
				catch
				{
				}

			}

			/// <summary>
			/// Releases the resources used by the <see cref="UploadedFile">UploadedFile</see> object.
			/// </summary>
			/// <remarks>
			/// If you dispose the file object the temporary file will be removed from the disk.
			/// </remarks>
            ~UploadedFile()
			{
				Dispose();
			}

			#endregion
	}

	/// <summary>
	/// Collection of uploaded files.
	/// </summary>
	public class UploadedFileCollection : NameObjectCollectionBase
	{
			#region "constructors"
			internal UploadedFileCollection()
			{
			}
			#endregion

			#region internal methods

			internal void AddFile(string key, UploadedFile file)
			{
				// BaseAdd does not replace an existing key. A second file under the same field
				// name is added as a separate entry, and the string indexer returns the first one.
				BaseAdd(key, file);
			}

			#endregion

			#region public methods

			/// <summary>
			/// Gets the uploaded file by the field name.
			/// </summary>
			/// <value>Uploaded file.</value>
			/// <remarks>
			/// <para>To get uploaded file use name of the file element (the name property) as index.</para>
			/// </remarks>
			public UploadedFile this[string fieldName]
			{
				get
				{
					return (UploadedFile) BaseGet(fieldName);
				}
			}

			/// <summary>
			/// Gets the uploaded file by the file element position in the collection.
			/// </summary>
			/// <value>Uploaded file.</value>
			public UploadedFile this[int index]
			{
				get
				{
					return (UploadedFile) BaseGet(index);
				}
			}

			/// <summary>
			/// Gets the field name by the index in the collection.
			/// </summary>
			/// <returns>Name of the file field.</returns>
			public string GetKey(int index)
			{
				return BaseGetKey(index);
			}

			/// <summary>
			/// Gets all field names as array of strings.
			/// </summary>
			/// <value>Array of file fields as strings.</value>
			public String[] AllKeys
			{
			        get {
				        return BaseGetAllKeys();
			        }
			}
        
			/// <summary>
			/// Gets the number of elements.
			/// </summary>
			/// <value>Number of elements in the collection.</value>
			public override int Count
			{
					get 
					{
						return base.Count; 
					}
			}


			/// <summary>
			/// Releases the resources used by the <see cref="UploadedFileCollection">UploadedFileCollection</see> object.
			/// </summary>
			/// <remarks>
			/// <para>If you dispose the collection object all temporary files in the collection will be removed from the disk.</para>
			/// </remarks>
            ~UploadedFileCollection()
			{
				Dispose();
			}


			/// <summary>
			/// Releases the resources used by the <see cref="UploadedFileCollection">UploadedFileCollection</see> object.
			/// </summary>
			/// <remarks>
			/// <para>If you dispose the collection object all temporary files in the collection will be removed from the disk.</para>
			/// </remarks>
			public void Dispose()
			{
				UploadModule.AddDebugInfo("UploadedFileCollection.Dispose(): Files count:" + Count.ToString() + " Stack trace for current level: " + Environment.StackTrace);

				// Each file is disposed in its own try block so that one failure does not leave
				// the remaining temp files on disk.
				for(int i = 0; i <= Count - 1; i++)
				{
					try
					{
						if(this[i] != null)
						{
							this[i].Dispose();
						}
					}
					catch
					{
					}
				}
			}

			#endregion
	}

	#region namspace doc

	/// <summary>
	/// Classes for handling uploaded files.
	/// </summary>
	internal class NamespaceDoc
	{
	}
	#endregion

}
