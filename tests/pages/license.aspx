<%@ Page Language="C#" %>
<%@ Import Namespace="GalriTor.PowUpload" %>
<script runat="server">
	// Test page: the licence as a page sees it; serial=X sets the serial key in code (an empty one clears it).
	protected void Page_Load(object sender, EventArgs e)
	{
		if (Request.QueryString["serial"] != null)
			License.SerialKey = Request.QueryString["serial"] == "" ? null : Request.QueryString["serial"];
		Response.Write("type: " + License.LicenseType + "\n");
		Response.Write("serial: " + License.SerialKey + "\n");
		Response.Write("days: " + License.DaysRemaining + "\n");
	}
</script>
