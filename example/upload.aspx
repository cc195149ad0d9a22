<%@ Page Language="C#" %>
<%@ Import Namespace="GalriTor.PowUpload" %>
<script runat="server">
	// Lists and saves the files of one upload: the UploadID from the query, or the id the module built for this request.
	protected void Page_Load(object sender, EventArgs e)
	{
		string id = Request.QueryString["UploadID"];
		PowUpload upload = id == null ? new PowUpload() : new PowUpload(id);
		Response.Write("<pre>\n");
		Response.Write("status: " + upload.UploadStatusString + "\n");
		Response.Write("lastError: " + (upload.LastError == null ? "" : upload.LastError.Message) + "\n");
		foreach (string key in Request.Form.AllKeys)
			Response.Write("form " + key + ": " + Server.HtmlEncode(Request.Form[key]) + "\n");
		if (upload.FormFields != null)
			foreach (string key in upload.FormFields.AllKeys)
				Response.Write("field " + key + ": " + Server.HtmlEncode(upload.FormFields[key]) + "\n");
		if (upload.Files != null)
		{
			string folder = Server.MapPath("~/saved/");
			System.IO.Directory.CreateDirectory(folder);
			for (int i = 0; i < upload.Files.Count; i++)
			{
				UploadedFile file = upload.Files[i];
				if (file.SafeFileName == "" || !file.IsComplete) continue;
				Response.Write("file " + file.FieldName + ": " + Server.HtmlEncode(file.SafeFileName) + " length=" + file.ContentLength
					+ " md5=" + file.GetHashMD5() + " image=" + (file.IsImage ? file.ImageWidth + "x" + file.ImageHeight : "no") + "\n");
				file.SaveAs(folder + file.SafeFileName, true);
			}
		}
		Response.Write("</pre>\n");
	}
</script>
