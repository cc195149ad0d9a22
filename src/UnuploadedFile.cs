/*
 * Records a partly uploaded file left in the temp folder, so a later request from the same user
 * for the same name can resume it. Entries live in UploadModule.UnuploadedFiles keyed by upload
 * id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.SessionState;
using System.IO;
using System.Security;
using System.Security.Cryptography; // Cryptography

namespace GalriTor.PowUpload
{
	class UnuploadedFile
	{
		internal string _TempFileName;//Local file name
		internal string _FileName;//Remote file name
		internal string _UserId;
		internal string _id;
		internal long _Length;
		internal DateTime _StartTime;
		internal DateTime _EndTime;
		internal int _UploadModuleID;//the module that stored it; a module's finalizer deletes only its own

		internal UnuploadedFile(string id)
		{
			_id = id;
		}

		/// <summary>
		/// Searches from the last entry backwards and matches on file name and user id, but only
		/// while the temp file still exists. It returns the entry's key or its temp path depending
		/// on ReturnId, or null when nothing matches or the search throws. With DisposeIfFound, the
		/// entry is removed but its file is kept.
		/// </summary>
		internal static string FindFile(string FileName, string Uid, bool DisposeIfFound, bool ReturnId)
		{
			try
			{
				if (UploadModule.UnuploadedFiles != null)
				{
					for (int i = UploadModule.UnuploadedFiles.Count - 1; i >= 0; i--)
					{
						UnuploadedFile uf = (UnuploadedFile)UploadModule.UnuploadedFiles.GetByIndex(i);
						if (uf._FileName == FileName && uf._UserId == Uid && System.IO.File.Exists(uf._TempFileName))
						{
							string _retVal;
							if (ReturnId)
							{
								_retVal = uf._id;
							}
							else
							{
								_retVal = uf._TempFileName;
							}
							if (DisposeIfFound)
							{
								uf.Dispose(false); // This file will be deleted by other request's processor
							}
							return _retVal;
						}
					}
				}
			}
			catch
			{
				return null;
			}
			return null;
		}
		/// <summary>
		/// With flagDelete, the temp file is deleted first. The entry is then removed from the
		/// shared list.
		/// </summary>
		internal void Dispose(bool flagDelete)
		{
			UploadModule.AddDebugInfo("UnuploadedFile.Dispose(): FileName: " + _FileName + ", UserID: " + _UserId + " Stack trace for current level: " + Environment.StackTrace, _id);

			if (flagDelete)
			{
				try
				{
					if (_TempFileName != null && _TempFileName != "" && System.IO.File.Exists(_TempFileName))
					{
						System.IO.File.Delete(_TempFileName);
					}
				}
				catch
				{
				}
			}
			try
			{
				// Only this very entry: a newer part stored under the same id stays.
				if (UploadModule.UnuploadedFiles[_id] == this)
				{
					UploadModule.UnuploadedFiles[_id] = null;
					UploadModule.UnuploadedFiles.Remove(_id);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Uses Dispose(false), so a collected entry leaves its file on disk.
		/// </summary>
		~UnuploadedFile()
		{
			Dispose(false);
		}
	}
}
