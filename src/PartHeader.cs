using System.Web;

using System.Security.Cryptography;

namespace GalriTor.PowUpload
{
	/// <summary>Headers of a part of the multipart request.</summary>
	internal class PartHeader
	{
		/// <summary>part._partContentType - content type of the part</summary>
		internal string _partContentType = null;
		/// <summary>part._partFilename - name of the file under content-disposition:filename header</summary>
		internal string _partFilename = null;
		/// <summary>part._partName - name of the part under content-disposition:name header</summary>
		internal string _partName = null;
	}
}
