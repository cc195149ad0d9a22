<%@ Page Language="C#" %>
<%@ Import Namespace="GalriTor.PowUpload" %>
<script runat="server">
	// Test page: the Upload class for the UploadID (or, without one, for this request); dispose=1 disposes it.
	protected void Page_Load(object sender, EventArgs e)
	{
		string id = Request.QueryString["UploadID"];
		Response.Write("<pre>\n");
		Response.Write("initialized: " + (id == null ? Upload.IsUploadInitialized() : Upload.IsUploadInitialized(id)) + "\n");
		try
		{
			Upload upload = id == null ? new Upload() : new Upload(id);
			Response.Write("files: " + upload.Files.Count + (upload.Files.Count > 0 ? " " + upload.Files[0].SafeFileName : "") + "\n");
			Response.Write("lastError: " + (upload.LastError == null ? "" : upload.LastError.Message) + "\n");
			if (Request.QueryString["dispose"] == "1")
			{
				upload.Dispose();
				Response.Write("afterDispose: " + Upload.IsUploadInitialized(id) + "\n");
			}
		}
		catch (Exception ex)
		{
			Response.Write("error: " + ex.Message + "\n");
		}
		Response.Write("</pre>\n");
	}
</script>
