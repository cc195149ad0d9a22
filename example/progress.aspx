<%@ Page Language="C#" %>
<%@ Import Namespace="GalriTor.PowUpload" %>
<script runat="server">
	// Prints the progress of the upload named by UploadID; cancel=1 cancels it (close=1 also closes the connection).
	protected void Page_Load(object sender, EventArgs e)
	{
		PowUpload p = new PowUpload(Request.QueryString["UploadID"]);
		if (Request.QueryString["cancel"] == "1")
			p.CancelUpload(Request.QueryString["close"] == "1", true);
		Response.Write("<pre>\n");
		Response.Write("status: " + p.UploadStatusString + "\n");
		Response.Write("uploaded: " + p.UploadedBytes + "\n");
		Response.Write("total: " + p.TotalBytes + "\n");
		Response.Write("percent: " + p.PercentDone.ToString("0.0") + "\n");
		Response.Write("speedCurrent: " + p.BytesPerSecondCurrent.ToString("0") + "\n");
		Response.Write("speedAverage: " + p.BytesPerSecondAverage.ToString("0") + "\n");
		Response.Write("secondsLeft: " + p.SecondsLeftAverage.ToString("0") + "\n");
		Response.Write("currentFile: " + Server.HtmlEncode(p.CurrentFileName) + "\n");
		Response.Write("files: " + p.UploadedFilesCount + "\n");
		Response.Write("</pre>\n");
	}
</script>
