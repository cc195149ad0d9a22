<%@ Page Language="C#" %>
<%@ Import Namespace="GalriTor.PowUpload" %>
<script runat="server">
	// Lists and saves the files of one upload: the UploadID from the query, or the id the module built for this request.
	protected void Page_Load(object sender, EventArgs e)
	{
		string id = Request.QueryString[(string)Settings.CommonSettings[Settings.SettingsParams.UploadIDQueryField]];
		PowUpload upload = id == null ? new PowUpload() : new PowUpload(id);
		Response.Write("<pre>\n");
		Response.Write("status: " + upload.UploadStatusString + "\n");
		Response.Write("lastError: " + (upload.LastError == null ? "" : upload.LastError.Message) + "\n");
		foreach (string key in Request.Form.AllKeys)
			Response.Write("form " + key + ": " + Server.HtmlEncode(Request.Form[key]) + "\n");
		// In the body the module hands on, each file part holds a note in place of the file.
		foreach (string key in Request.Files.AllKeys)
		{
			string posted = new System.IO.StreamReader(Request.Files[key].InputStream).ReadToEnd();
			Response.Write("posted " + key + ": " + Server.HtmlEncode(posted.Substring(0, Math.Min(posted.Length, 200))) + "\n");
		}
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
				if (!file.Rejected) file.SaveAs(folder + file.SafeFileName, true);
			}
		}
		Response.Write("</pre>\n");
	}
</script>
