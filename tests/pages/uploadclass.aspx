<%@ Page Language="C#" %>
<%@ Import Namespace="GalriTor.PowUpload" %>
<script runat="server">
	// Test page: the Upload class for the UploadID (or, without one, for this request); dispose=1 disposes it;
	// gc=1 first lets the garbage collector finalize the Upload instances that earlier requests left.
	protected void Page_Load(object sender, EventArgs e)
	{
		if (Request.QueryString["gc"] == "1")
		{
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}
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
