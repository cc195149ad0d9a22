using System;

namespace GalriTor.PowUpload
{
    /// <summary>
    /// To catch events when file is parsing, create new class with methods
    /// </summary>
    public interface IUploadHandle
    {
        /// <summary>
        /// When request has been found to be an upload request, this method is called.
        /// </summary>
        /// <returns>Return true to continue parsing.
        /// Return false to stop parsing and immediately send a response back to the browser.
        /// </returns>
        /// <param name="info">PowUpload object</param>
        bool StartParseRequest(PowUpload info);
        
        /// <summary>
        /// When request is canceled by user. Use this method to clean the created files.
        /// </summary>
        /// <param name="info">PowUpload object</param>
        void CancelRequest(PowUpload info);
        /// <summary>
        /// When error is detected. Return true to continue upload request. False to cancel it.
        /// </summary>
        /// <param name="ex">Exception with information about thrown error</param>
        /// <param name="info">PowUpload object</param>
        /// <returns>Returns true to continue, returning false will cancel the upload.</returns>
        bool ParseError(System.Exception ex, PowUpload info);
        /// <summary>
        /// For each part of file, that was read successfully.
        /// </summary>
        /// <param name="dataChunk">Readed byte array</param>
        /// <param name="info">PowUpload object</param>
        void WriteChunk(byte[] dataChunk, PowUpload info);
        /// <summary>
        /// Call each time when new file is found in the request.
        /// </summary>
        /// <param name="file">Informatiom about detected file: filename, post parametes, etc</param>
        /// <param name="info">PowUpload object</param>
        /// <returns>Return true to continue parsing - write uploaded files to the disk, false to cancel upload</returns>
        bool NewFileFound(UploadedFile file, PowUpload info);
        /// <summary>
        /// Call, when file params should be cleaned (to control size of files)
        /// </summary>
        /// <param name="file"></param>
        /// <param name="info"></param>
        void EndFileFound(UploadedFile file, PowUpload info);
        /// <summary>
        /// Call when request parse is finished
        /// </summary>
        /// <param name="info"></param>
        void EndParseRequest(PowUpload info);
        /// <summary>
        /// Call when new form parameter is found
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fieldValue"></param>
        /// <param name="info"></param>
        void FormFieldFound(string fieldName, string fieldValue, PowUpload info);
    }
}
