/*
 * Runs as an ASP.NET HTTP module that picks out upload requests (multipart POST, PUT and HEAD),
 * gives each an id from the query string or from the request context, and checks the page against
 * the configured processPages and ignorePages patterns. For a matching request it registers a
 * ProcessProgress record in a static, synchronized list shared by every module instance. It then
 * hands the request to ProcessUpload or ProcessUploadPut, or answers a HEAD from the list of
 * partly uploaded files. ClearOldClasses ages out stale records, settings, traces and partial
 * files at most every 30 minutes. Errors are written to the event log and stored on the progress
 * record, and debug text gathered in DebugTrace is flushed to the event log after each handled
 * request.
 */
using System;
using System.Web;
using System.Diagnostics;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Security;
using System.Text.RegularExpressions;


namespace GalriTor.PowUpload
{
    #region Upload States
    /// <summary>
    /// Defines a file upload status
    /// </summary>
    public enum UploadState
    {
        /// <summary>
        /// File is registered and is waiting for upload to occur
        /// </summary>
        Waiting = 0,
        /// <summary>
        /// File is currently being uploaded
        /// </summary>
        Uploading,
        /// <summary>
        /// File was uploaded successfully
        /// </summary>
        Complete,
        /// <summary>
        /// An error occurred during the upload
        /// </summary>
        Error,
        /// <summary>
        /// The upload was cancelled by the user or programatically
        /// </summary>
        Cancelled,
        /// <summary>
        /// Upload is rejected becouse size of file is less than in config file (or any other reason)
        /// </summary>
        Rejected,
        /// <summary>
        /// Connection is closed becouse size of file is greater than in config file (or any other reason, for example when Put is cancelled)
        /// </summary>
        ConnectionClosed
    }
    #endregion


    /// <summary>
    /// Main module of PowUpload.
    /// Init yourself when each HTTP request begins.
    /// </summary>
    internal class UploadModule : IHttpModule 
    {
         /// <summary>
         /// Keyed by upload id and created once by the first constructor. PostRequest, PutRequest
         /// and HeadRequest each call Add on it, and SortedList.Add throws on a key that is already
         /// present.
         /// </summary>
         internal static SortedList colProcessProgress = null;//Class contains information about all file uploads. Key=File ID
         /// <summary>
         /// Partly uploaded files. HeadRequest indexes this by the key that UnuploadedFile.FindFile
         /// returns, and ClearOldClasses and the finalizer call Dispose(true) on stale entries.
         /// </summary>
         internal static SortedList UnuploadedFiles=null;
            /// <summary>
            /// Class contains information about all events that occurs in parsing
            /// </summary>
         internal static SortedList DebugTrace = null;
            /// <summary>
            /// The time when last time old objects in collection was cleared (colProcessProgress, DebugTrace)
            /// </summary>
         private static DateTime LastTimeOfClassesClear;
         /// <summary>
         /// Static and rewritten by every constructor from the writeDebugLogs setting. AddDebugInfo
         /// and WriteDebugTrace do nothing while it is false, which is what keeps them from
         /// touching DebugTrace before it exists.
         /// </summary>
         private static bool WriteDebug;
         private int UploadModuleID;//helps to identify who added dynamic variables colProcessProgress and debugTrace in Application object
         /// <summary>
         /// Shared counter that the constructor increments atomically; it starts at 0, so the first
         /// instance gets id 1.
         /// </summary>
         private static int LastUploadModuleID = 0;


         /// <summary>
         /// Constructor
         /// </summary>
         private UploadModule()
         {
             
             // Each instance takes the next number, so no two share an id; the finalizer disposes
             // only the progress records and unuploaded files carrying this id.
             UploadModuleID = -1;
             // Interlocked.Increment returns the new value, so two instances built at the same
             // moment still get different ids, and the -1 above never survives.
             UploadModuleID = System.Threading.Interlocked.Increment(ref LastUploadModuleID);
             // On the very first construction WriteDebug still has its default of false, so this
             // version line is not recorded. Later instances log it if debugging was switched on
             // earlier.
             TestFrameworkVersion();
            // The field is static, so the list is built once and later instances reuse it together
            // with every record already in it.
            if (colProcessProgress == null)
            {
                colProcessProgress = SortedList.Synchronized(new SortedList());
            }
            // The setting is unboxed directly, so writeDebugLogs must be stored as a bool or this
            // cast throws.
            WriteDebug = (bool)Settings.CommonSettings["writeDebugLogs"];
            if (WriteDebug)
            {
                // The trace list is created only when debugging is on. It stays null otherwise,
                // and ClearOldClasses and BeginRequest check it for null.
                if (DebugTrace == null)
                    DebugTrace = SortedList.Synchronized(new SortedList());
            }
            AddDebugInfo("UploadModule.Constructor() end. UploadModuleID=" + UploadModuleID.ToString());
            if (UnuploadedFiles == null)
            {
                UnuploadedFiles = SortedList.Synchronized(new SortedList());
            }
         }

         /// <summary>
         /// ASP.NET calls Init for each module instance with its HttpApplication. The three
         /// handlers bound here make up the module's whole request-time behaviour.
         /// </summary>
         public void Init(HttpApplication application)
         {
            AddDebugInfo("UploadModule.Init(application) start.");
            application.BeginRequest += new EventHandler(fileUpload_BeginRequest);
            application.Error += new EventHandler(fileUpload_Error);
            application.EndRequest += new EventHandler(fileUpload_EndRequest);
         }

         public override String ToString()
         {
            return base.ToString();
         }

         //Returns the name of this module.
         public static String ModuleName
         {
            // Fixed type name, returned as a constant and not read from the runtime type.
            get { return "GalriTor.PowUpload.UploadModule"; }
         }

         /// <summary>
         /// For debug reason only. Write framework version to debug log
         /// </summary>
         private void TestFrameworkVersion()
         {
             AddDebugInfo("UploadModule.TestFrameworkVersion() start. Version:" + System.Environment.Version.ToString());
         }
         
         /// <summary>
         /// Add information to debug trace
         /// </summary>
         /// <param name="newData">information to add</param>
         internal static void AddDebugInfo(string newData)
         {
             // Appends to the shared "common" entry. Each entry is the text, " DATE: ", the long
             // time string and a CRLF. The indexer returns object, so += concatenates as strings
             // and stores the longer string back.
             if (WriteDebug)
             {
                 if (!DebugTrace.ContainsKey("common"))
                     DebugTrace.Add("common", "");
                 DebugTrace["common"] += newData + " DATE: " + DateTime.Now.ToLongTimeString() + "\r\n";
             }
         }

         /// <summary>
         /// Add information to debug trace. Store as personal with specific ID
         /// </summary>
         /// <param name="newData">information to add</param>
         /// <param name="id">specific ID</param>
         internal static void AddDebugInfo(string newData, string id)
         {
             // Keeps a separate trace per upload id. A null id falls back to the common trace. A
             // null text with a non-null id only creates an empty entry for that id.
             if (WriteDebug)
             {
                 if (id != null)
                 {
                     if (!DebugTrace.ContainsKey(id))
                         DebugTrace.Add(id, "");
                     if (newData != null)
                         DebugTrace[id] += newData + " DATE: " + DateTime.Now.ToLongTimeString() + "\r\n";
                 }
                 else
                     AddDebugInfo(newData);
             }
         }

         /// <summary>
         /// Write debug back to event viewer
         /// </summary>
         /// <param name="id">specific id (if trace for it was stored)</param>
         private void WriteDebugTrace(string id)
         {
             // Joins the common trace and this id's trace into one Information entry under the
             // "PowUpload" event source. The common text is reset to "" and the personal entry is
             // removed, so each line is written once. Any failure while writing, such as a missing
             // event source or no permission, is swallowed.
             if (WriteDebug)
             {
                 try
                 {
                     string message = "";
                     if (DebugTrace["common"] != null)
                     {
                         message += "Common trace:\r\n" + DebugTrace["common"];
                         DebugTrace["common"] = "";
                     }
                     if (id != null && DebugTrace[id] != null)
                     {
                         message += "Personal trace for id=" + id + ":\r\n" + DebugTrace[id];
                         DebugTrace[id] = null;
                         DebugTrace.Remove(id);
                     }
                     EventLog.WriteEntry("PowUpload", message, EventLogEntryType.Information);
                 }
                 catch { }
             }
         }

         /// <summary>
         /// Write log file
         /// </summary>
         /// <param name="message">Text message</param>
         /// <param name="id">ID of requests</param>
         private void WriteLog(String message, String id)
         {
             // Error entries go to the event log only when the logExceptions setting for this id
             // is true. The setting is unboxed, so it must be a bool.
             if((bool)Settings.GetValue(id,"logExceptions"))
             {
                 try
                 {
                     EventLog.WriteEntry("PowUpload", message, EventLogEntryType.Error);
                 }catch{}
             }
         }

         /// <summary>
         /// Clear old classes to prevent memory leaks
         /// </summary>
         private void ClearOldClasses()
         {
             try
             {
                 // The sweep runs at most once every 30 minutes. LastTimeOfClassesClear starts as
                 // DateTime.MinValue, so the first call always sweeps. The timestamp is set before
                 // the work, so a sweep that throws is not retried until the next window.
                 if (DateTime.Now.Subtract(LastTimeOfClassesClear).TotalMinutes > 30)
                 {
                     LastTimeOfClassesClear = DateTime.Now;
                        if (colProcessProgress != null)
                        {
                            // The loop runs backwards so that RemoveAt(i) only shifts entries
                            // already visited. Null entries are removed. Finished records are
                            // disposed 60 minutes after _EndTime, for example ended 10:00 and now
                            // 11:05 gives 65 ≥ 60. Records that started but never ended are
                            // disposed after 24 hours. This loop removes only the null entries.
                            for (int i = colProcessProgress.Count - 1; i >= 0; i--)
                            {
                                ProcessProgress current = colProcessProgress.GetByIndex(i) as ProcessProgress;
                                string key = colProcessProgress.GetKey(i) as string;
                                if (current == null)
                                {
                                    AddDebugInfo("UploadModule.ClearOldClasses(). Remove ProcessProgress with id=" + key + " becouse it is null");
                                    colProcessProgress.RemoveAt(i);
                                }
                                else
                                {
                                    if (current._EndTime != DateTime.MinValue)
                                    {
                                        if (DateTime.Now.Subtract(current._EndTime).TotalMinutes >= 60)
                                        {
                                            AddDebugInfo("UploadModule.ClearOldClasses(). Dispose ProcessProgress with id=" + key + " becouse total minutes after EndTime>constant");
                                            current.Dispose();
                                            continue;
                                        }
                                    }
                                    if (current._EndTime == DateTime.MinValue && current._StartTime != DateTime.MinValue)
                                    {
                                        if (DateTime.Now.Subtract(current._StartTime).TotalMinutes >= 24 * 60)
                                        {
                                            AddDebugInfo("UploadModule.ClearOldClasses(). Dispose ProcessProgress with id=" + key + " becouse total minutes after StartTime>constant");
                                            current.Dispose();
                                        }
                                    }
                                }
                            }
                        }
                        // Per-request settings older than 24 hours are dropped only when no
                        // progress record with the same key exists. Settings for an upload that is
                        // still tracked survive the sweep.
                        if (SingleRequestSettings._personalSettings != null)
                        {
                            for (int i = SingleRequestSettings._personalSettings.Count - 1; i >= 0; i--)
                            {
                                SettingsCollection sc = SingleRequestSettings._personalSettings.GetByIndex(i) as SettingsCollection;
                                string key = SingleRequestSettings._personalSettings.GetKey(i) as string;
                                if (sc != null && sc._timeCreated != DateTime.MinValue)
                                {
                                    if (DateTime.Now.Subtract(sc._timeCreated).TotalMinutes >= 24 * 60)
                                    {
                                        if (colProcessProgress[key] == null)
                                        {
                                            AddDebugInfo("UploadModule.ClearOldClasses(). Dispose SingleRequestSettings._personalSettings with id=" + key);
                                            SingleRequestSettings._personalSettings[key] = null;
                                            SingleRequestSettings._personalSettings.RemoveAt(i);
                                        }
                                    }
                                }
                            }
                        }
                        // Every personal trace whose id no longer has a progress record is
                        // dropped. The "common" entry is always kept.
                        if (DebugTrace != null)
                        {
                            for (int i = DebugTrace.Count - 1; i >= 0; i--)
                            {
                                string key = DebugTrace.GetKey(i) as string;
                                if (String.Compare(key, "common") != 0)
                                {
                                    if (colProcessProgress[key] == null)
                                    {
                                        AddDebugInfo("UploadModule.ClearOldClasses(). Dispose DebugTrace with id=" + key);
                                        DebugTrace[key] = null;
                                        DebugTrace.RemoveAt(i);
                                    }
                                }
                            }
                        }
                        // Partial files use a 60-minute limit both after _EndTime and, for files
                        // that never ended, after _StartTime. Dispose(true) is called on them, and
                        // only null entries are removed here.
                        if (UnuploadedFiles != null)
                        {
                            for (int i = UnuploadedFiles.Count - 1; i >= 0; i--)
                            {
                                UnuploadedFile current = UnuploadedFiles.GetByIndex(i) as UnuploadedFile;
                                if (current == null)
                                {
                                    UnuploadedFiles.RemoveAt(i);
                                }
                                else
                                {
                                    if (current._EndTime != DateTime.MinValue)
                                    {
                                        if (DateTime.Now.Subtract(current._EndTime).TotalMinutes >= 60)
                                        {
                                            current.Dispose(true);
                                            continue;
                                        }
                                    }
                                    if (current._EndTime == DateTime.MinValue && current._StartTime != DateTime.MinValue)
                                    {
                                        if (DateTime.Now.Subtract(current._StartTime).TotalMinutes >= 60)
                                        {
                                        
                                            current.Dispose(true);
                                        }
                                    }
                                }
                            }
                        }
                 }     
             }
             catch { }
         }


         /// <summary>
         /// Closes the current SOCKET connection to the client. This is the last
         /// function to call to stop the request fulfillment
         /// </summary>
         private void CloseConnection(HttpApplication app)
         {
             // Closes the client socket through the worker request. A null worker request or any
             // failure while closing is swallowed, so callers continue either way.
             try
             {
                 System.Web.HttpWorkerRequest wr = GetWorkerRequest(app);
                 wr.CloseConnection();
             }
             catch { }
         }
         
         /// <summary>
         /// Catch all requests. Recognize is it upload request or not. 
         /// If it's not upload request: return
         /// If it's upload request: detect witch specific request it is:
         /// POST - normal upload 
         /// PUT - AIR upload
         /// HEAD - AIR upload
         /// </summary>
            /// <param name="source">From EventHandler delegate</param>
            /// <param name="e">From EventHandler delegate</param>
            private void fileUpload_BeginRequest(object source, EventArgs e)
         {
                // Filters in layers. First the method must be PUT, POST or HEAD. Then the length
                // must be positive, or exactly 0 for a HEAD. Finally the upload type is checked. A
                // POST with length 0, for example, goes no further, while a HEAD with no body
                // passes.
                HttpApplication application = (HttpApplication)source;

                if (IsValidMethod(application))
                {
                    long contentLength = GetContentLength(application.Context.Request);

                    if (contentLength > 0
                        || (contentLength == 0 && IsValidHead(application)) //Head with content-length=""
                    )
                    {
                        // PUT and HEAD pass with any content type, but a POST must also be
                        // multipart/form-data.
                        if (IsValidPost(application) || IsValidPut(application) || IsValidHead(application))
                        {

                            AddDebugInfo("UploadModule.BeginRequest: START NEW REQUEST. UploadModuleID=" + this.UploadModuleID.ToString()+"colProcessProgress count="+colProcessProgress.Count.ToString()+" DebugTrace count="+(DebugTrace==null?"0":DebugTrace.Count.ToString()));

                            // The id is computed before the try, so the catch and finally blocks
                            // below can log against it. An exception thrown here is not caught by
                            // this handler.
                            string id = GetUploadID(application.Context);
                            try
                            {
                                if (IsUploadPage(application, id))
                                {
                                    AddDebugInfo("UploadModule.BeginRequest. Request looks correct. " +
                                            "Method: " + application.Context.Request.ServerVariables["REQUEST_METHOD"] +
                                            ". Content-Type:" + application.Context.Request.ServerVariables["CONTENT_TYPE"] +
                                            " Content length: " + contentLength.ToString() + " page: " + application.Request.Path +
                                            " id=" + id);
                                    // A repeated query-string id leaves the old record in the
                                    // list. It is disposed before the new record is added, and if
                                    // Add still finds the key, its exception reaches the catch
                                    // below.
                                    if (colProcessProgress[id] != null)
                                    {
                                        AddDebugInfo("UploadModule.BeginRequest. colProcessProgress[id] already exist. Dispose it");
                                        ((ProcessProgress)(colProcessProgress[id])).Dispose();
                                    }
                                    // The sweep is triggered only by requests that reach this
                                    // point, so a site with no uploads never prunes.
                                    ClearOldClasses();
                                    // The method is a single value, so at most one of these three
                                    // branches runs. A POST reaching here is already known to be
                                    // multipart.
                                    if (IsValidPost(application))
                                    {
                                        PostRequest(application, id, contentLength);
                                    }
                                    if (IsValidPut(application))
                                    {
                                        PutRequest(application, id, contentLength);
                                    }
                                    if (IsValidHead(application))
                                    {
                                        HeadRequest(application, id);
                                    }

                                    AddDebugInfo("UploadModule.BeginRequest end", id);
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception with no inner exception is wrapped with a prefixed
                                // message, and one that has an inner exception is passed on
                                // unchanged. The result is logged, stored as the record's last
                                // error and traced. It is rethrown when throwErrorsImmediately is
                                // true, and finally still flushes the trace in that case.
                                Exception ExToShow;
                                if (ex.InnerException == null)
                                    ExToShow = new Exception("UploadModule exception catch: " + ex.Message, ex);
                                else
                                    ExToShow = ex;
                                WriteLog(ExToShow.ToString(), id);
                                SetLastError(ExToShow, id);
                                AddDebugInfo("UploadModule.BeginRequest: Error occured:" + ExToShow.ToString(), id);
                                if ((bool)Settings.GetValue(id, "throwErrorsImmediately"))
                                    throw ExToShow;
                            }
                            finally
                            {
                                WriteDebugTrace(id);
                            }
                        }

                    }
                }


            }

         /// <summary>
         /// Test does configuration changes this request to process or not to process
         /// </summary>
         /// <param name="length">Size of request</param>
         /// <param name="id">Request id</param>
         /// <returns>true if this request should be processed; false if it should not process</returns>
         internal static bool IsValidMaxRequestLength(long length,string id)
         {
             // The runtime limit applies unless ignoreHttpRuntimeMaxRequestLength is true. A
             // maxRequestLength of -1 means no module limit, and the limit is inclusive: with
             // 1000, a length of 1000 passes and 1001 fails. Both settings are unboxed, so their
             // stored types must match.
             if (!(bool)Settings.CommonSettings["ignoreHttpRuntimeMaxRequestLength"])
             {
                 if (length > Settings.HTTPRuntime_MaxRequestLength)
                 {
                     return false;
                 }
             }
             long maxPowUploadRequestLength = (long)Settings.GetValue(id, "maxRequestLength");
             if (maxPowUploadRequestLength == -1 || length <= maxPowUploadRequestLength)
                 return true;
             return false;
         }
         private bool isValidMaxRequestLengthToCloseConnection(long length, string id)
         {
             // A value of zero or less disables this check, and only a strictly greater length
             // fails. With 500, a length of 501 returns false, and PostRequest then closes the
             // connection.
             long maxPowUploadRequestLength = (long)Settings.GetValue(id, "maxRequestLengthToCloseConnection");
             if (maxPowUploadRequestLength > 0 && length > maxPowUploadRequestLength)
                 return false;
             return true;
         }
         private bool IsValidMinRequestLength(long length, string id)
         {
             // Despite the local's name, this reads the minimum. A value of zero or less disables
             // it, and only a strictly smaller length fails. With 100, a length of 99 is marked
             // Rejected without parsing.
             long maxPowUploadRequestLength = (long)Settings.GetValue(id, "minRequestLengthProcess");
             if (maxPowUploadRequestLength > 0 && length < maxPowUploadRequestLength)
                 return false;
             return true;
         }

         /// <summary>
         /// Set last exception thrown by PowUpload
         /// </summary>
         /// <param name="ExToShow">Exception object</param>
         /// <param name="id">Request ID</param>
         private void SetLastError(Exception ExToShow, string id)
         {
             // Does nothing when no progress record exists for the id, for example a request that
             // failed before PostRequest added one.
             if (colProcessProgress[id] != null)
             {
                 // Only the first error is stored; one already recorded by the parser is kept.
                 if (((ProcessProgress)colProcessProgress[id])._lastError == null)
                 {
                     ((ProcessProgress)colProcessProgress[id])._lastError = ExToShow;
                 }
             }
         }

         private bool IsValidPost(HttpApplication application)
         {
             // Both the HTTP_Content_Type and CONTENT_TYPE server variables are tried. A prefix
             // match is used, so a value such as "multipart/form-data; boundary=x" is accepted.
             if (application.Context.Request.ServerVariables["REQUEST_METHOD"].ToLower() == "post")
             {
                 if ((application.Context.Request.ServerVariables["HTTP_Content_Type"] != null &&
                      application.Context.Request.ServerVariables["HTTP_Content_Type"]
                          .ToLower().StartsWith("multipart/form-data"))
                     ||
                     (application.Context.Request.ServerVariables["CONTENT_TYPE"] != null &&
                      application.Context.Request.ServerVariables["CONTENT_TYPE"]
                          .ToLower().StartsWith("multipart/form-data"))
                     )
                     return true;
             }
             return false;
         }
         private bool IsValidPut(HttpApplication application)
         {
             if (application.Context.Request.ServerVariables["REQUEST_METHOD"].ToLower() == "put")
             {
                 return true;
             }
             return false;
         }
         private bool IsValidHead(HttpApplication application)
         {
             if (application.Context.Request.ServerVariables["REQUEST_METHOD"].ToLower() == "head")
             {
                 return true;
             }
             return false;
         }

         /// <summary>
         /// Get hw_r property from HTTPContext class
         /// </summary>
         /// <param name="appl">Current application object</param>
         /// <returns>HttpWorkerRequest class</returns>
         private HttpWorkerRequest GetWorkerRequest(HttpApplication appl)
         {
             // HttpContext does not expose its worker request publicly, so it is read through
             // reflection by name: a property in .NET, a field in Mono's System.Web.
             BindingFlags flags = BindingFlags.Instance | //Specifies that instance members are to be included in the search.
                 BindingFlags.NonPublic | //Specifies that non-public members are to be included in the search.
                 BindingFlags.Public;//Specifies that public members are to be included in the search. 
             // The property is tried first and the field second. If neither exists, GetField
             // returns null and the call throws, which callers inside BeginRequest turn into a
             // logged upload error.
             Type t = appl.Context.GetType();
             PropertyInfo hw = t.GetProperty("WorkerRequest", flags);
             if (hw == null)
                 return (HttpWorkerRequest)t.GetField("WorkerRequest", flags).GetValue(appl.Context);
             return (HttpWorkerRequest)hw.GetValue(appl.Context, null);
         }

         /// <summary>
         /// Get class that was created by new IUploadHandle...() class
         /// </summary>
         /// <param name="id">Request ID</param>
         /// <returns>IUploadHandle class</returns>
         private IUploadHandle GetUploadHandle(string id)
         {
             // The uploadHandleObject setting counts as a handler only if its type implements an
             // interface named IUploadHandle, matched by name and ignoring case. A missing
             // setting, a null value or a failed cast all yield null, which callers treat as "no
             // handler".
             try
             {
                 Object o = Settings.GetValue(id, "uploadHandleObject");
                 if (o.GetType().GetInterface("IUploadHandle", true) == null)
                     return null;
                 return (IUploadHandle)o;
             }
             catch
             {
                 return null;
             }
         }


         /// <summary>
         /// 2 cases: small file (fits to memory) and big (doesn't fits to memory)
         /// use information, that was set in web.config (maxMemoryFileSize)
         /// </summary>
         /// <param name="application">Current http application</param>
         /// <param name="id">Request ID</param>
         /// <param name="contentLength">Size of request</param>
         private void PostRequest(HttpApplication application, string id,long contentLength)
         {
             // The record is added before any size check. Rejected and closed requests therefore
             // still leave a status and an _EndTime, which ClearOldClasses later uses to age them
             // out.
             AddDebugInfo("_ProcessProgress with id=" + id + " was added",id);
             ProcessProgress pr = new ProcessProgress(id);
             pr._UploadModuleID = this.UploadModuleID;
             colProcessProgress.Add(id, pr); //Start progress info

             // The minimum is checked first and the close-connection maximum second. Too small
             // gives Rejected with no parsing. Too large closes the socket and throws.
             if (IsValidMinRequestLength(contentLength, id))
             {
                if (isValidMaxRequestLengthToCloseConnection(contentLength, id))
                {
                    AddDebugInfo("UploadModule.PostRequest(): Content length of Request (" + application.Context.Request.ContentLength + ") is valid", id);

                    // A null worker request returns without setting a status or an _EndTime here,
                    // and without calling the handler's EndParseRequest.
                    HttpWorkerRequest request = GetWorkerRequest(application);
                    if (request == null)
                    {
                        AddDebugInfo("UploadModule.PostRequest(): HTTPWorker is null. Nothing to do.", id);
                        return;
                    }
                    else
                    {
                        pr._WorkerRequest = request; //close Request in case if user clates it

                        pr._HttpContext = application.Context;

                        IUploadHandle uploadHandle = GetUploadHandle(id);

                        // One PowUpload instance is created only when a handler exists. The same
                        // instance is passed to StartParseRequest, to the parser and to
                        // EndParseRequest.
                        PowUpload hInfo = null;
                        if (uploadHandle != null)
                            hInfo = new PowUpload(id);

                        // With no handler, parsing always starts. With a handler, it starts only
                        // when StartParseRequest returns true, and false marks the record Rejected
                        // below.
                        if (uploadHandle == null || (uploadHandle != null && uploadHandle.StartParseRequest(hInfo)))
                        {

                            AddDebugInfo("UploadModule.PostRequest(): Create ProcessUpload class and run ParseRequest()", id);

                            ProcessUpload pu = new ProcessUpload(id);//!!!!Release in ProcessUpload class!!!
                            pu._app = application;
                            pu._hInfo = hInfo;
                            pu._uploadHandle = uploadHandle;
                            pu._ContentLength = contentLength;
                            // ParseRequest is called inline, so EndParseRequest below runs only
                            // after it returns. If ParseRequest throws, EndParseRequest is skipped
                            // and the exception reaches BeginRequest's catch.
                            pu.ParseRequest();
                        }
                        else
                        {
                            AddDebugInfo("UploadModule.PostRequest(): IUploadHandleStartParseRequest returns false -> don't start parser", id);
                            pr._TotalBytes = contentLength;
                            pr._Status = UploadState.Rejected;
                            pr._EndTime = DateTime.Now;
                        }
                        // EndParseRequest is called after both parsing and rejection by the
                        // handler. It is not called for the size-based rejections in the outer
                        // branches.
                        if (uploadHandle != null) uploadHandle.EndParseRequest(hInfo);
                        return;
                    }
                }
                else
                {
                    AddDebugInfo("UploadModule.PostRequest(): Content length of Request (" + application.Context.Request.ContentLength + ") is greater than maxRequestLength. Request will be terminated.", id);
                    CloseConnection(application);
                    // The status and end time are set before the throw, so anyone reading the
                    // record sees ConnectionClosed even though the exception unwinds this request.
                    pr._TotalBytes = contentLength;
                    pr._Status = UploadState.ConnectionClosed;
                    pr._EndTime = DateTime.Now;
                    // The check that triggered this is maxRequestLengthToCloseConnection, not
                    // maxRequestLength. The exception is caught and handled in BeginRequest.
                    throw new HttpException("Maximum request length exceeded.");
                    
                }
            }
            else
            {
                AddDebugInfo("UploadModule.PostRequest(): Content length of Request (" + application.Context.Request.ContentLength + ") is less than MinRequestLength. Request would not processed", id);

                pr._TotalBytes = contentLength;
                pr._Status = UploadState.Rejected;
                pr._EndTime = DateTime.Now;
            }
         }


         /// <summary>
         /// Follows the same steps and outcomes as PostRequest for a PUT body, but hands the
         /// request to ProcessUploadPut.
         /// </summary>
         private void PutRequest(HttpApplication application, string id, long contentLength)
         {
             AddDebugInfo("_ProcessProgress with id=" + id + " was added", id);
             ProcessProgress pr = new ProcessProgress(id);
             pr._UploadModuleID=this.UploadModuleID;
             colProcessProgress.Add(id, pr); //Start progress info 

             if (IsValidMinRequestLength(contentLength, id))
             {
                 if (isValidMaxRequestLengthToCloseConnection(contentLength, id))
                 {
                     AddDebugInfo("UploadModule.PutRequest(): Content length of Request (" + application.Context.Request.ContentLength + ") is valid", id);

                     HttpWorkerRequest request = GetWorkerRequest(application);
                     if (request == null)
                     {
                         AddDebugInfo("UploadModule.PutRequest(): HTTPWorker is null. Nothing to do.", id);
                         return;
                     }
                     else
                     {
                         // Same as in PostRequest: the worker request and the context are stored
                         // on the record before the handler or the parser runs.
                         pr._WorkerRequest = request; //close Request in case if user clates it

                         pr._HttpContext = application.Context;

                         IUploadHandle uploadHandle = GetUploadHandle(id);

                         PowUpload hInfo = null;
                         if (uploadHandle != null)
                             hInfo = new PowUpload(id);

                         if (uploadHandle == null || (uploadHandle != null && uploadHandle.StartParseRequest(hInfo)))
                         {

                             AddDebugInfo("UploadModule.PutRequest(): Create ProcessUploadPut class and run ParseRequest()", id);

                             // As with POST, parsing runs inline, and EndParseRequest below
                             // follows it only if ParseRequest returns normally.
                             ProcessUploadPut pu = new ProcessUploadPut(id);//!!!!Release in ProcessUpload class!!!
                             pu._app = application;
                             pu._hInfo = hInfo;
                             pu._uploadHandle = uploadHandle;
                             pu._ContentLength = contentLength;
                             pu.ParseRequest();
                         }
                         else
                         {
                             AddDebugInfo("UploadModule.PutRequest(): IUploadHandleStartParseRequest returns false -> don't start parser", id);
                             pr._TotalBytes = contentLength;
                             pr._Status = UploadState.Rejected;
                             pr._EndTime = DateTime.Now;
                         }
                         if (uploadHandle != null) uploadHandle.EndParseRequest(hInfo);
                         return;
                     }
                 }
                 else
                 {
                     AddDebugInfo("UploadModule.PutRequest(): Content length of Request (" + application.Context.Request.ContentLength + ") is greater than maxRequestLength. Request will be terminated.", id);
                     CloseConnection(application);
                     pr._TotalBytes = contentLength;
                     pr._Status = UploadState.ConnectionClosed;
                     pr._EndTime = DateTime.Now;
                     // As in PostRequest, ConnectionClosed is recorded first, and the exception is
                     // then handled by BeginRequest.
                     throw new HttpException("Maximum request length exceeded.");
                 }
             }
             else
             {
                 AddDebugInfo("UploadModule.PostRequest(): Content length of Request (" + application.Context.Request.ContentLength + ") is less than MinRequestLength. Request would not processed", id);

                 pr._TotalBytes = contentLength;
                 pr._Status = UploadState.Rejected;
                 pr._EndTime = DateTime.Now;
             }
         }

         /// <summary>
         /// This method is calls before PutRequest(). Looks for requested resource.
         /// If method doesn't exist with this id, method returns 404 error code (do nothing).
         /// If method exist, return information that file exist.. PutRequest() will be called next.
         /// </summary>
         private void HeadRequest(HttpApplication application, string id)
         {
             // A HEAD also registers a progress record, which is why BeginRequest disposes a
             // duplicate first. Without a non-empty PathInfo the response is left unchanged.
             AddDebugInfo("UploadModule.HeadRequest: _ProcessProgress with id=" + id + " was added", id);
             ProcessProgress pr = new ProcessProgress(id);
             pr._UploadModuleID = this.UploadModuleID;
             colProcessProgress.Add(id, pr); //Start progress info 

                if (application.Context.Request.PathInfo != null && application.Context.Request.PathInfo != "")
                {
                    // The file name comes from the PUT-style path, and the user id from the
                    // request. A null result means no matching partial file is known.
                    string FullFilePathAndName=UnuploadedFile.FindFile(ProcessUploadPut.getFileNameWithPutMethod(application,id,true),ProcessUploadPut.GetUserId(application, id),false,true);
                    if (FullFilePathAndName!=null)
                    {
                        // The response is cleared before the 200 is set, so earlier output or
                        // headers are not sent. The stored length and the temp file's last-write
                        // time, formatted as an RFC 1123 date, go into two known response headers.
                        application.Response.Clear();
                        application.Response.ClearHeaders();
                        application.Response.StatusCode = 200;
                        application.Response.AddHeader(System.Web.HttpWorkerRequest.GetKnownResponseHeaderName(11),((UnuploadedFile)UnuploadedFiles[FullFilePathAndName])._Length.ToString());
                        application.Response.AddHeader(HttpWorkerRequest.GetKnownResponseHeaderName(19),Common.toRFC1123DateFormat(System.IO.File.GetLastWriteTime(((UnuploadedFile)UnuploadedFiles[FullFilePathAndName])._TempFileName)));
                        AddDebugInfo("UploadModule.HeadRequest(): FoundUnuploaded file: PatInfo:" + application.Context.Request.PathInfo + " with uid" + ((UnuploadedFile)UnuploadedFiles[FullFilePathAndName])._UserId);
                    }
                    else
                    {
                        // The miss path does not clear the response. It sets 404 and the same
                        // known length header with the value "0".
                        application.Response.StatusCode = 404;
                        application.Response.AddHeader(HttpWorkerRequest.GetKnownResponseHeaderName(11), "0");
                        AddDebugInfo("UploadModule.HeadRequest(): File not found " + application.Context.Request.PathInfo + " with uid" + ProcessUploadPut.GetUserId(application, id));
                    }
            }
         }


         /// <summary>
         /// Fires at the end of each request.
         /// Delete disposed processes.
         /// Free memory.
         /// </summary>
         /// <param name="source">From EventHandler delegate</param>
         /// <param name="e">From EventHandler delegate</param>
         private void fileUpload_EndRequest(object source, EventArgs e)
         {
             // Without a query id, GetUploadID rebuilds the id from the hash code and timestamp of
             // the current context. Both are fixed for one request, so the value matches the one
             // used in BeginRequest. Any failure leaves id null and skips the cleanup.
             HttpApplication application = (HttpApplication)source;

                string id=null;
                try{
                    id = GetUploadID(application.Context);
                }catch{}

             try
             {
                    // Only multipart POSTs to an upload page have their _Files disposed at request
                    // end. PUT and HEAD records are left for ClearOldClasses. Every exception here
                    // is swallowed.
                    if (id != null
                        && colProcessProgress != null
                        && colProcessProgress.ContainsKey(id)
                        && IsValidPost(application) && IsUploadPage(application, id)
                        && ((ProcessProgress)colProcessProgress[id])._Files != null)
                    {
                        AddDebugInfo("UploadModule.fileUpload_EndRequest(): Dispose _Files id=" + id);
                        ((ProcessProgress)colProcessProgress[id])._Files.Dispose();
                    }
                }
                catch { }
         }

         /// <summary>
         /// If catch Error in the application, write it to EventLog and set LastException properly
         /// </summary>
         /// <param name="source"></param>
         /// <param name="e"></param>
         private void fileUpload_Error(object source, EventArgs e)
         {
            // Fires for any request error in the application, not only uploads. SetLastError is a
            // no-op when no record exists for the id, and logging still depends on logExceptions.
            HttpApplication appl = (HttpApplication)source;
            string id = GetUploadID(appl.Context);
            WriteLog(appl.Context.Error.ToString(),id);
            SetLastError(appl.Context.Error, id);
        }

            private string GetUploadID(System.Web.HttpContext context)
            {
                // The query field name is read with a null id, so it always comes from the shared
                // settings. With the field "UploadID" and "?UploadID=abc" the id is "abc", taken
                // untrimmed. Otherwise the id is the hash and ticks joined as text, for example
                // hash 42 and ticks 1000 give "421000".
                string queryFieldName = (string)Settings.GetValue((string)null, "uploadIDQueryField");

                if (IsHaveUploadId(context))
                {
                    return context.Request.QueryString[queryFieldName];
                }
                else
                {
                    return (HttpContext.Current.GetHashCode().ToString() + HttpContext.Current.Timestamp.Ticks.ToString());
                }
            }

            private bool IsHaveUploadId(System.Web.HttpContext context)
            {
                // Returns false when no field name is configured or when the query value is
                // missing or only whitespace.
                string queryFieldName = (string)Settings.GetValue((string)null, "uploadIDQueryField");

                if (queryFieldName != null && queryFieldName != "")
                {
                    string id = context.Request.QueryString[queryFieldName];
                    if (id != null && id.Trim() != "")
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Get content-length from request header. If not exist, return ContentLength parameter
            /// </summary>
            /// <param name="request">Current request</param>
            /// <returns>Content-length of request</returns>
            private long GetContentLength(HttpRequest request)
            {
                // Tries the Content-Length header, then "XContent-Length", then
                // request.ContentLength. A missing header makes Parse throw on null, and so does
                // text that is not a number, which moves on to the next source. Parsing to long
                // keeps a header value such as 5000000000 intact.
                try
                {
                    return Int64.Parse(request.Headers[HttpWorkerRequest.GetKnownRequestHeaderName(HttpWorkerRequest.HeaderContentLength)]);
                }
                catch
                {
                    try
                    {
                        return Int64.Parse(request.Headers["XContent-Length"]);
                    }
                    catch
                    {
                        return request.ContentLength;
                    }
                }
            }


         private bool IsValidMethod(HttpApplication application)
         {
             // Only the method is checked here, with its case ignored. The content-type and size
             // tests come later in BeginRequest.
             if (application.Context.Request.ServerVariables["REQUEST_METHOD"].ToLower() == "put" ||
                 application.Context.Request.ServerVariables["REQUEST_METHOD"].ToLower() == "post" ||
                 application.Context.Request.ServerVariables["REQUEST_METHOD"].ToLower() == "head"
                 )
                 return true;
             return false;
         }


         /// <summary>
         /// A page qualifies only if it matches some processPages entry and no ignorePages entry.
         /// With no processPages, nothing qualifies. Both lists are comma-separated, and empty
         /// items are skipped.
         /// </summary>
         private bool IsUploadPage(HttpApplication app, string id)
         {
             char[] separator = new char[1] {','};
             string[] processPages = null;
             if ((string) Settings.GetValue(id, "processPages") != null)
             {
                 processPages = ((string)Settings.GetValue(id, "processPages")).Split(separator);
             }
             string[] ignorePages = null;
             if ((string) Settings.GetValue(id, "ignorePages") != null)
             {
                 ignorePages = ((string)Settings.GetValue(id, "ignorePages")).Split(separator);
             }

             string url = app.Request.RawUrl;
             // For PUT and HEAD the path info is cut from the raw URL. For example,
             // "/up.aspx/file.bin" with PathInfo "/file.bin" becomes "/up.aspx".
             if (app.Context.Request.ServerVariables["REQUEST_METHOD"].ToLower() == "put" ||
                 app.Context.Request.ServerVariables["REQUEST_METHOD"].ToLower() == "head")
             {
                 if (app.Request.PathInfo != null)
                 {
                     int index = url.LastIndexOf(app.Request.PathInfo);
                     if (index != -1)
                     {
                         url = url.Substring(0, index);
                     }
                 }
             }
            // Only the last path segment, including its leading slash, is matched; a slash in the
            // query is not a segment. Example: "/app/up.aspx?x=1/2" becomes "/up.aspx?x=1/2".
            int q = url.IndexOf("?");
            int i = q == -1 ? url.LastIndexOf("/") : url.LastIndexOf("/", q);
            // A URL with no slash gets one prepended, so it lines up with the "/" that every
            // pattern gets below.
            if (i != -1)
            {
                url = url.Substring(i, url.Length - i);
            }
            else
                url = "/" + url;


            bool conteinsUrl = false;
            if (processPages != null)
            {
                foreach (string page in processPages)
                {
                    if (page != null && page != "")
                    {
                        // "+" is replaced before "?", so its "(.+?)" becomes "(.+(.??))", which
                        // still needs one or more characters. "*" becomes "(.*?)". Other
                        // characters such as "." stay regex syntax. IsMatch is unanchored, so
                        // "up*.aspx" matches "/upload.aspx?id=1".
                        string matchString = "/" + page.Trim();
                        matchString = matchString.Replace("+", "(.+?)");
                        matchString = matchString.Replace("?", "(.??)");
                        matchString = matchString.Replace("*", "(.*?)");
                        if (Regex.IsMatch(url, matchString, RegexOptions.IgnoreCase))
                        {
                            conteinsUrl = true;
                            break;
                        }
                    }
                }
            }
            // An ignorePages match overrides a processPages match, and ignorePages is consulted
            // only after a processPages hit.
            if (conteinsUrl)
            {
                if (ignorePages != null)
                {
                    foreach (string page in ignorePages)
                    {
                        if (page != null && page != "")
                        {
                            string matchString = "/" + page.Trim();
                            matchString = matchString.Replace("+", "(.+?)");
                            matchString = matchString.Replace("?", "(.??)");
                            matchString = matchString.Replace("*", "(.*?)");
                            if (Regex.IsMatch(url, matchString, RegexOptions.IgnoreCase))
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            return false;
         }


         /// <summary>
         /// Nothing is released here. This instance's records and files are released in the
         /// finalizer below.
         /// </summary>
         public void Dispose()
         {
         }

         /// <summary>
         /// Garbage collection
         /// </summary>
         ~UploadModule()
         {
             // Runs on the finalizer thread. It disposes only the progress records and partial
             // files stamped with this instance's id, and leaves those of other instances in the
             // shared lists.
             AddDebugInfo("UploadModule.Finalize(): UploadModuleID=" + UploadModuleID.ToString() + " Stack trace for current level: " + Environment.StackTrace);
            AddDebugInfo("UploadModule.Finalize(): Dispose and clear colProcessProgress");
            
                if (colProcessProgress != null)
                {
                    // The loop runs backwards over the shared list, so entries removed during the
                    // loop do not shift indexes still to be visited.
                    for (int i = colProcessProgress.Count - 1; i >= 0; i--)
                    {
                        ProcessProgress current = colProcessProgress.GetByIndex(i) as ProcessProgress;
                        if (current != null && current._UploadModuleID == this.UploadModuleID)
                        {
                            current.Dispose();
                        }
                    }
                }
                if (UnuploadedFiles != null)
                {
                    for (int i = UnuploadedFiles.Count - 1; i >= 0; i--)
                    {
                        UnuploadedFile current = UnuploadedFiles.GetByIndex(i) as UnuploadedFile;
                        if (current != null && current._UploadModuleID == this.UploadModuleID)
                            current.Dispose(true);
                    }
                }
         }
    }//END CLASS
}//END NAMESPACE
