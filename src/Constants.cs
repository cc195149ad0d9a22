using System;

namespace GalriTor.PowUpload
{
	/// <summary>The constants class of PowUpload</summary>
	internal class Constants
	{
		/// <summary>Section XX not found in the Web.config file. Specify it at the "GalriTor.PowUpload" section.</summary>
		internal const string ConfigSectionNotFound = "Section {0} not found in the Web.config file. Specify it at the \"GalriTor.PowUpload\" section.";
		/// <summary>Key XX not found in the Web.config file. Specify it at the YY section of the "GalriTor.PowUpload" section.</summary>
		internal const string ConfigKeyNotFound = "Key {0} not found in the Web.config file. Specify it at the {1} section of the \"GalriTor.PowUpload\" section.";
		/// <summary>Required key XX is empty in the Web.config file. Specify it at the YY section of the "GalriTor.PowUpload" section.</summary>
		internal const string ConfigKeyIsEmpty = "Required key {0} is empty in the Web.config file. Specify it at the {1} section of the \"GalriTor.PowUpload\" section.";
		/// <summary>Exception with the "Maximum request length exceeded." text</summary>
		internal const string MaxRequestLengthException = "Maximum request length exceeded.";
		/// <summary>20 - count of approximate points to calculate averages</summary>
		internal const int CountApproximatePoints = 20;
		/// <summary>true - default value to the passForm property of the HttpModule.</summary>
		internal const string DefaultPassForm = "true";
		/// <summary>16384 - default value to the bufferSize property of the HttpModule. (16 Kb)</summary>
		internal const string DefaultBufferSize = "16384";
		/// <summary>Default path to the temp directory</summary>
		internal const string DefaultTempPath = @"C:\Temp\";
		/// <summary>Default path to the pages for process with the HttpModule</summary>
		internal const string DefaultProcessPages = "*.aspx";
		/// <summary>Default path to the pages for ignoring with the HttpModule</summary>
		internal const string DefaultIgnorePages = "";
		/// <summary>Default value for the throwErrorsImmediately property of the HttpModule</summary>
		internal const string DefaultThrowErrorsImmediately = "true";
		/// <summary>Default value for the maxRequestLength property of the HttpModule (-1 = unlimited)</summary>
		internal const string DefaultMaxRequestLength = "-1";
		/// <summary>Default value for the httpRuntime.maxRequestLength property of the HttpRuntime</summary>
		internal const string DefaultHttpRuntimeMaxRequestLength = "4194304";
		/// <summary>Default value for the logExceptions property of the HttpModule</summary>
		internal const string DefaultLogExceptions = "false";
		/// <summary>By default, the minRequestLengthProcess properly of HttpModule have -1 value</summary>
		internal const string DefaultMinRequestLengthProcess = "-1";
		/// <summary>Default value of the UploadIDQuery property from the HttpModule class.</summary>
		internal const string DefaultUploadIDQuery = "UploadID";
		/// <summary>Default settins for the ignoreHttpRuntimeMaxRequestLength property of the HttpModule.</summary>
		internal const string DefaultIgnoreHttpRuntimeMaxRequestLength = "true";
		/// <summary>Default value of the maxRequestLengthToCloseConnection of the HttpModule.</summary>
		internal const string DefaultMaxRequestLengthToCloseConnection = "-1";
		/// <summary>Default value of the bandwidthLimit property of the HttpModule.</summary>
		internal const string DefaultBandwidthLimit = "-1";
		/// <summary>Default value of the writeDebugLogs property from the HttpModule.</summary>
		internal const string DefaultWriteDebugLogs = "false";
		/// <summary>Default value of the putUseIpForUserId property from the HttpModule.</summary>
		internal const string DefaultPutUseIpForUserId = "true";
		/// <summary>Default value of the putUseSessionIdForUserId property from the HttpModule.</summary>
		internal const string DefaultPutUseSessionIdForUserId = "true";
		/// <summary>Default value of the putGetSessionIdFromCookie property from the HttpModule. If empty, the SessionID will not taken from cookie.</summary>
		internal const string DefaultPutCookieNameForUserId = "";
		/// <summary>Default value of the putHeaderAbsoluteFilePath property from the HttpModule. If empty, the User ID will not taken from cookie. Must be the absolute path (starts from /).</summary>
		internal const string DefaultPutHeaderAbsoluteFilePath = "";
		/// <summary>Default value of the putHeaderNameForUserId property from the HttpModule. If empty, the User ID will not taken from headers.</summary>
		internal const string DefaultPutHeaderNameForUserId = "";

		/// <summary>Cannot convert bufferSize to an integer. Set a correct value of the bufferSize attribute in the Web.config file or in Settings class!</summary>
		internal const string CantConvertbufferSize = "Cannot convert bufferSize to an integer. Set a correct value of the bufferSize attribute in the Web.config file or in Settings class!";

		/// <summary>Global configuration section</summary>
		internal const string WebConfigSettingsSection = "settings";
		/// <summary>Section from Web.config for set the maxRequestLength</summary>
		internal const string WebConfigHttpRuntimeSection = "system.web/httpRuntime";
		/// <summary>PowUpload section from Web.config</summary>
		internal const string WebConfigPowUploadSection = "GalriTor.PowUpload/";
		/// <summary>maxRequestLength from Web.config</summary>
		internal const string WebConfigMaxRequestLength = "maxRequestLength";
		/// <summary>.tmp - the extension of files by default.</summary>
		internal const string TempFilesExt = ".tmp";
		/// <summary>65536 - max size of the read buffer (64 Kb)</summary>
		internal const int MaxBufferSize = 65536;
		/// <summary>Exception message by default when SaveAs or Save function used by the developer manualy (the file not saved)</summary>
		internal const string FileNotSaved = "The original file was not saved.";
		/// <summary>Exception message by default when SaveAs or Save function used by the developer manualy and HttpContext not exists</summary>
		internal const string FileIsInTempFolder = "The original file is in the temp folder. Full path of the file: {0}";
		/// <summary>Exception message when directory where need to save the file not exists buy Directory.Create return false</summary>
		internal const string FolderNotFoundAndCantCreate = "The folder {0} does not exist and cannot be created!";
		/// <summary>ProcessUpload is ProcessUpload class name and unqualified name (for using with reflection)</summary>
		internal const string ProcessUploadClassName = "ProcessUpload";
		/// <summary>information. you cant see this constants from the casini web severs (HttpContext.WorkerRequest).</summary>
		internal const string WorkerRequestNameISAPI = "System.Web.Hosting.ISAPIWorkerRequest";
		/// <summary>information. you cant see this constants from the casini web severs (HttpContext.WorkerRequest).</summary>
		internal const string WorkerRequestNameWebHost = "Microsoft.VisualStudio.WebHost.Request";
		/// <summary>Error message about empty parameter value.</summary>
		internal const string EmptyValue = "The value cannot be empty";
		/// <summary>Error about empty ID in the PowUpload constructor</summary>
		internal const string idEmpty = "The id parameter cannot be empty.";
		/// <summary>Upload state about waiting for upload</summary>
		internal const string UploadStateWaiting = "Waiting for upload";
		/// <summary>Upload state - uploading</summary>
		internal const string UploadStateUploading = "Uploading files";
		/// <summary>Upload state - complete</summary>
		internal const string UploadStateComplete = "Upload completed";
		/// <summary>Upload state - error</summary>
		internal const string UploadStateError = "An error was occured";
		/// <summary>Upload state - cancelled</summary>
		internal const string UploadStateCancelled = "Upload canceled";
		/// <summary>Upload state - rejected (wrong ID or directly call with the upload.aspx without the uploadID parameter)</summary>
		internal const string UploadStateRejected = "Upload rejected";
		/// <summary>Upload state - connection closed</summary>
		internal const string UploadStateConnectionClosed = "Connection closed";
		/// <summary>Error - an upload process with the given ID not found</summary>
		internal const string CantFindUploadWithid = "An upload process with the ID {0} has not been initialized.";
		/// <summary>Error - UploadModule module not found (it means that the uploadModule.Init() function in the global.asax not called...)</summary>
		internal const string UploadModuleNotFound = "PowUpload module not found! You may be forgot to add the <httpModules> section in the Web.config file.";
		/// <summary>Error when saveas method called with overwrite parameter not true and file with the generated name also exists</summary>
		internal const string FileNAlreadyExists = "File {0} already exists.";
		/// <summary>Error with a client file path</summary>
		internal const string ClientFilePathEmptyCantRunMethod = "The client file path is empty (the file was not selected in the form). You cannot run this method.";
		/// <summary>Error with the SaveAs method</summary>
		internal const string FileAlreadyExists = "File {0} already exists. Set the overwrite parameter to \"true\" to overwtite the file.";
		/// <summary>Error msg when method or property can't be executed while file upload not complete</summary>
		internal const string MethodCanBeExecuted = "Method or property can't be executed while file upload not complete!";
		/// <summary>Time to live of the ProcessProgress objects from the colProcessProgress collection after finish.</summary>
		internal const double MaxTimeToLiveProcessProgressAfterFinish = 60;
		/// <summary>Time to live of the ProcessProgress objects which finish has not passed, counted from start.</summary>
		internal const double MaxTimeToLiveProcessProgressAfterStart = 1440;
		/// <summary>Time to live of the file refs which has not passed, counted from finish.</summary>
		internal const double MaxTimeToLiveUnuploadedFileAfterFinish = 60;
		/// <summary>Time to live of the file refs which has not passed, counted from start.</summary>
		internal const double MaxTimeToLiveUnuploadedFileAfterStart = 60;
		/// <summary>Time to live of the PersonalSettings objects from the colPosts collection after they were created.</summary>
		internal const double MaxTimeToLivePersonalSettingsAfterCreated = 1440;
		/// <summary>We check ProcessProgress and UploadedFiles for expired TTL every 30 seconds by default.</summary>
		internal const double HowOftenToCheckCollections = 30;
		/// <summary>Exception message when developer compile by VS.NET 2002 the assemly for .NET Framework 1.1</summary>
		internal const string WrongAssembly = "You are executing GalriTor.PowUpload.dll assembly for .NET Framework 1.1 or higher under .NET Framework 1.0! Please use another assembly. You can find assembly for .NET Framework 1.0 in PowUpload distribution package.";
		/// <summary>Default name of the upload module class.</summary>
		internal const string UploadModuleName = "GalriTor.PowUpload.UploadModule";

		#region NT Service related

		/// <summary>Name of the application in the Windows Application log, when use the NT service.</summary>
		internal const string ApplicationNameForEventLog = "PowUpload";

		#endregion NT Service related

		/// <summary>Name of the upload handle interface.</summary>
		internal const string IUploadHandleName = "IUploadHandle";

		#region /upload/put realted
		/// <summary>Name of the process upload put class.</summary>
		internal const string ProcessUploadPutClassName = "ProcessUploadPut";
		/// <summary>Content-Length header of the HttpContext object.</summary>
		internal const string HeaderXContentLength = "XContent-Length";
		/// <summary>Content-Disposition header</summary>
		internal const string HeaderContentDisposition = "Content-Disposition";
		/// <summary>Content-Type header</summary>
		internal const string HeaderContentType = "Content-Type";
		/// <summary>delimiter between the first and last byte in the Content-range header (dash)</summary>
		internal const string ContentRangeBeginEndDelimiter = "-";
		/// <summary>delimiter between the len of bytes and other part of the Content-range header (slash)</summary>
		internal const string ContentRangeLengthDelimiter = "/";
		/// <summary>Method name POST for the ProcessorUpload module.</summary>
		internal const string MethodNamePost = "post";
		/// <summary>Method name PUT for the ProcessorUpload module.</summary>
		internal const string MethodNamePut = "put";
		/// <summary>Method name Head for the ProcessorUpload module.</summary>
		internal const string MethodNameHead = "head";
		/// <summary>Content type for the multipart (with a files) form</summary>
		internal const string ContentTypeMultipart = "multipart/form-data";
		/// <summary>Variable name for the WorkerRequst of the HttpContext.</summary>
		internal const string HttpContextWorkerRequestName = "WorkerRequest";
		/// <summary>Exception when request have wrong Content-range header</summary>
		internal const string WrongContentRangeException = "Request have wrong Content-range header.";
		#endregion /upload/put realted

	}
}
