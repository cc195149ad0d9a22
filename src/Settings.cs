/*
 * Keeps configuration values as name-to-object collections at two levels. One common collection is
 * filled once from config by the static constructor, and per-upload-id collections are created on
 * demand. Settings.GetValue looks in an id's collection first and falls back to the common one
 * when the id has no collection or lacks the name. Values are stored already typed (bool, int,
 * long, string), and callers cast on read, so a value stored with another type fails at the cast.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalriTor.PowUpload
{
	public class SettingsCollection : System.Collections.Specialized.NameObjectCollectionBase
	{
		/// <summary>
		/// True only for the common collection, which returns null for an unknown name instead of
		/// falling back to itself.
		/// </summary>
		bool _isCommonSettingsCol;
		// Time of class creation
		internal DateTime _timeCreated = DateTime.MinValue;

		internal SettingsCollection(bool isCommonSettingsCol)
		{
			_timeCreated = DateTime.Now;
			_isCommonSettingsCol = isCommonSettingsCol;
		}

		/// <summary>
		/// Linear scan comparing names ignoring case, so "TempPath" matches "tempPath".
		/// </summary>
		internal bool HasKey(string Name)
		{
			for (int i = 0; i < base.Keys.Count; i++)
			{
				if (string.Compare(base.Keys[i], Name, true) == 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A per-id collection that lacks the name reads Settings.CommonSettings, so setting a name
		/// here overrides the common value for that id only.
		/// </summary>
		public object this[string Name]
		{
			get
			{
				if (HasKey(Name))
				{
					return base.BaseGet(Name);
				}
				else if (_isCommonSettingsCol)
				{
					return null;
				}
				else
				{
					// Return common settings value if specified name doesn't exists 
					// in current single request settings
					return Settings.CommonSettings[Name];
				}
			}
			set
			{
				// Replaces an existing name in place, otherwise adds it, so a name is never stored
				// twice.
				if (HasKey(Name))
				{
					base.BaseSet(Name, value);
				}
				else
				{
					base.BaseAdd(Name, value);
				}
			}
		}
	}

	public class SingleRequestSettings
	{
		/// <summary>
		/// Shared static map from upload id to its collection, sorted by id and wrapped for
		/// synchronized access. GetValue reads it directly without creating entries.
		/// </summary>
		internal static System.Collections.SortedList _personalSettings = System.Collections.SortedList.Synchronized(new System.Collections.SortedList());

		internal SingleRequestSettings()
		{
		}

		public void Clear()
		{
			_personalSettings.Clear();
		}
		public void Remove(string UploadID)
		{
			_personalSettings.Remove(UploadID);
		}

		/// <summary>
		/// On first access for a non-null id, an empty collection is created and returned, so
		/// reading never yields null. Such a collection simply falls back to the common settings. A
		/// null id returns null.
		/// </summary>
		public SettingsCollection this[string UploadID]
		{
			get 
			{
				if (UploadID != null)
				{
					// Requests run at once: the check and the add are one step.
					lock (_personalSettings.SyncRoot)
					{
						if (_personalSettings[UploadID] == null)
						{
							_personalSettings.Add(UploadID, new SettingsCollection(false));
						}
						return (SettingsCollection)_personalSettings[UploadID];
					}
				}
				else
				{
					return null;
				}
			}
			// Stores or replaces the collection for an id under the same lock as the getter; a
			// null id is ignored.
			set 
			{
				if (UploadID != null)
				{
					if (_personalSettings == null)
					{
						_personalSettings = System.Collections.SortedList.Synchronized(new System.Collections.SortedList());
					}
					lock (_personalSettings.SyncRoot)
					{
						if (_personalSettings[UploadID] == null)
						{
							_personalSettings.Add(UploadID, value);
						}
						else
						{
							_personalSettings[UploadID] = value;
						}
					}
				}
			}
		}
	}
	public class Settings
	{
		public struct SettingsParams
		{
			public const string UploadIDQueryField = "uploadIDQueryField";
			public const string ProcessPages = "processPages";
			public const string MaxRequestLength = "maxRequestLength";
			public const string IgnorePages = "ignorePages";
			public const string ThrowErrorsImmediately = "throwErrorsImmediately";
			public const string LogExceptions = "logExceptions";
			public const string MinRequestLengthProcess = "minRequestLengthProcess";
			public const string TempPath = "tempPath";
			public const string IgnoreHttpRuntimeMaxRequestLength = "ignoreHttpRuntimeMaxRequestLength";
			public const string UploadHandleObject = "uploadHandleObject";
			public const string MaxRequestLengthToCloseConnection = "maxRequestLengthToCloseConnection";
			public const string BandwidthLimit = "bandwidthLimit";
			public const string PassForm = "passForm";
			internal const string WriteDebugLogs = "writeDebugLogs";
			internal const string BufferSize = "bufferSize";
			public const string PUTUseIPForUserId = "PUTUseIPForUserId";
			public const string PUTUseSessionIdForUserId = "PUTUseSessionIdForUserId";
			public const string PUTCookieNameForUserId = "PUTCookieNameForUserId";
			public const string PUTHeaderNameForUserId = "PUTHeaderForUserId";
			public const string PUTHeaderAbsoluteFilePath = "PUTHeaderAbsoluteFilePath";
		};

		public static SettingsCollection CommonSettings;
		public static SingleRequestSettings SingleSettings;
		private static long _HTTPRuntime_MaxRequestLength = -1;

		internal Settings() 
		{
		}
		/// <summary>
		/// Both collections exist before InitCommonSettings fills CommonSettings, since the per-id
		/// indexer depends on it.
		/// </summary>
		static Settings()
		{
			CommonSettings = new SettingsCollection(true);
			SingleSettings = new SingleRequestSettings();
			InitCommonSettings();
		}

		/// <summary>
		/// Example: an id whose collection sets bufferSize gets that value, while a null id or an
		/// id without a collection gets the common value. Unlike the SingleSettings indexer, this
		/// never creates a collection.
		/// </summary>
		internal static object GetValue(string id, string name)
		{
			if (id != null && SingleRequestSettings._personalSettings[id] != null && ((SettingsCollection)SingleRequestSettings._personalSettings[id]).HasKey(name))
			{
				return ((SettingsCollection)SingleRequestSettings._personalSettings[id])[name];
			}
			else
			{
				return Settings.CommonSettings[name];
			}
		}

		public static long HTTPRuntime_MaxRequestLength
		{
			get
			{
				return _HTTPRuntime_MaxRequestLength;
			}
		}

		/// <summary>
		/// Each value comes from config with a default, and numeric values revert to their default
		/// when parsing fails; for example, bufferSize "abc" becomes 16384. On runtime version 2 or
		/// later, the httpRuntime maxRequestLength is multiplied by 1024 before being kept.
		/// </summary>
		internal static void InitCommonSettings()
		{
			object maxRequestLength;
			try
			{
				maxRequestLength = Common.GetWebConfigValue("system.web/httpRuntime", "maxRequestLength", false, "nothing");
				_HTTPRuntime_MaxRequestLength = Int64.Parse(maxRequestLength.ToString());
				if (System.Environment.Version.Major >= 2)
				{
					_HTTPRuntime_MaxRequestLength = _HTTPRuntime_MaxRequestLength * 1024;
				}
			}
			catch
			{
				_HTTPRuntime_MaxRequestLength = Int64.Parse("4194304");
			}

			CommonSettings[SettingsParams.ProcessPages] = Common.GetConfigValue("settings", "processPages", false, "*.aspx").ToString();
			CommonSettings[SettingsParams.IgnorePages] = Common.GetConfigValue("settings", "ignorePages", false, "").ToString();
			CommonSettings[SettingsParams.WriteDebugLogs] = Common.StrToBln(Common.GetConfigValue("settings", "writeDebugLogs", false, "false").ToString());
			object bandwidthLimitConfigObject = Common.GetConfigValue("settings", "bandwidthLimit", false, "-1");
			try
			{
				CommonSettings[SettingsParams.BandwidthLimit] = (int)Int32.Parse(bandwidthLimitConfigObject.ToString());
			}
			catch
			{
				CommonSettings[SettingsParams.BandwidthLimit] = (int)Int32.Parse("-1");
			}
			CommonSettings[SettingsParams.UploadIDQueryField] = Common.GetConfigValue("settings", "uploadIDQueryField", false, "UploadID").ToString();
			CommonSettings[SettingsParams.ThrowErrorsImmediately] = (bool)Common.StrToBln(Common.GetConfigValue("settings", "throwErrorsImmediately", false, "true").ToString());
			CommonSettings[SettingsParams.LogExceptions] = (bool)Common.StrToBln(Common.GetConfigValue("settings", "logExceptions", false, "false").ToString());
			object minRequestLengthProcessConfigObject = Common.GetConfigValue("settings", "minRequestLengthProcess", false, "-1");
			try
			{
				CommonSettings[SettingsParams.MinRequestLengthProcess] = (long)Int64.Parse(minRequestLengthProcessConfigObject.ToString());
			}
			catch
			{
				CommonSettings[SettingsParams.MinRequestLengthProcess] = (long)Int64.Parse("-1");
			}
			CommonSettings[SettingsParams.IgnoreHttpRuntimeMaxRequestLength] = (bool)Common.StrToBln(Common.GetConfigValue("settings", "ignoreHttpRuntimeMaxRequestLength", false, "true").ToString());
			CommonSettings[SettingsParams.PassForm] = (bool)Common.StrToBln(Common.GetConfigValue("settings", "passForm", false, "true").ToString());
			object maxRequestLengthToProcessConfigObject = Common.GetConfigValue("settings", "maxRequestLength", false, "-1");
			try
			{
				CommonSettings[SettingsParams.MaxRequestLength] = (long)Int64.Parse(maxRequestLengthToProcessConfigObject.ToString());
			}
			catch
			{
				CommonSettings[SettingsParams.MaxRequestLength] = (long)Int64.Parse("-1");
			}
			object maxRequestLengthToCloseConnectionConfigObject = Common.GetConfigValue("settings", "maxRequestLengthToCloseConnection", false, "-1");
			try
			{
				CommonSettings[SettingsParams.MaxRequestLengthToCloseConnection] = (long)Int64.Parse(maxRequestLengthToCloseConnectionConfigObject.ToString());
			}
			catch
			{
				CommonSettings[SettingsParams.MaxRequestLengthToCloseConnection] = (long)Int64.Parse("-1");
			}

			CommonSettings[SettingsParams.TempPath] = Common.GetConfigValue("settings", "tempPath", false, "C:\\Temp\\").ToString();

			object bufferSizeConfigObject = Common.GetConfigValue("settings", "bufferSize", false, "16384");
			try
			{
				CommonSettings[SettingsParams.BufferSize] = (int)Int32.Parse(bufferSizeConfigObject.ToString());
			}
			catch
			{
				CommonSettings[SettingsParams.BufferSize] = (int)Int32.Parse("16384");
			}

			// The user-id parts read by ProcessUploadPut.GetUserId; IP and session default to on,
			// and cookie and header names default to empty.
			CommonSettings[SettingsParams.PUTUseIPForUserId] = (bool)Common.StrToBln(Common.GetConfigValue("settings", SettingsParams.PUTUseIPForUserId, false, "true").ToString());
			CommonSettings[SettingsParams.PUTUseSessionIdForUserId] = (bool)Common.StrToBln(Common.GetConfigValue("settings", SettingsParams.PUTUseSessionIdForUserId, false, "true").ToString());
			CommonSettings[SettingsParams.PUTHeaderNameForUserId] = Common.GetConfigValue("settings", SettingsParams.PUTHeaderNameForUserId, false, "").ToString();
			CommonSettings[SettingsParams.PUTCookieNameForUserId] = Common.GetConfigValue("settings", SettingsParams.PUTCookieNameForUserId, false, "").ToString();
			CommonSettings[SettingsParams.PUTHeaderAbsoluteFilePath] = Common.GetConfigValue("settings", SettingsParams.PUTHeaderAbsoluteFilePath, false, "").ToString();
		}
	}
}
