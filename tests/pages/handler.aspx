<%@ Page Language="C#" %>
<%@ Import Namespace="GalriTor.PowUpload" %>
<script runat="server">
	// Test page: gives the UploadID a handler (start=False or file=False make it refuse, rethrow=False makes it keep a parse error); read=1 prints what it was called with.
	class Handler : IUploadHandle
	{
		public string Log = "";
		public bool Start = true, File = true, Rethrow = true;
		long _bytes;
		public bool StartParseRequest(PowUpload info) { Log += "Start;"; return Start; }
		public void CancelRequest(PowUpload info) { Log += "Cancel;"; }
		public bool ParseError(Exception ex, PowUpload info) { Log += "Error " + ex.Message + ";"; return Rethrow; }
		public void WriteChunk(byte[] dataChunk, PowUpload info) { _bytes += dataChunk.Length; }
		public bool NewFileFound(UploadedFile file, PowUpload info) { _bytes = 0; Log += "File " + file.SafeFileName + ";"; return File; }
		public void EndFileFound(UploadedFile file, PowUpload info) { Log += "EndFile " + file.SafeFileName + " " + _bytes + ";"; }
		public void EndParseRequest(PowUpload info) { Log += "EndParse;"; }
		public void FormFieldFound(string fieldName, string fieldValue, PowUpload info) { Log += "Field " + fieldName + "=" + fieldValue + ";"; }
	}

	protected void Page_Load(object sender, EventArgs e)
	{
		string id = Request.QueryString["UploadID"];
		if (Request.QueryString["read"] == "1")
		{
			Response.Write("log: " + ((Handler)Settings.SingleSettings[id][Settings.SettingsParams.UploadHandleObject]).Log + "\n");
			return;
		}
		Handler handler = new Handler();
		handler.Start = Request.QueryString["start"] != "False";
		handler.File = Request.QueryString["file"] != "False";
		handler.Rethrow = Request.QueryString["rethrow"] != "False";
		Settings.SingleSettings[id][Settings.SettingsParams.UploadHandleObject] = handler;
		Response.Write("ok\n");
	}
</script>
