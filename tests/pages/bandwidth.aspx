<%@ Page Language="C#" %>
<%@ Import Namespace="GalriTor.PowUpload" %>
<script runat="server">
	// Test page: changes PowUpload.BandwidthLimit of a running upload.
	protected void Page_Load(object sender, EventArgs e)
	{
		PowUpload p = new PowUpload(Request.QueryString["UploadID"]);
		p.BandwidthLimit = long.Parse(Request.QueryString["limit"]);
		Response.Write("limit: " + p.BandwidthLimit);
	}
</script>
