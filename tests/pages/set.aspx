<%@ Page Language="C#" %>
<%@ Import Namespace="GalriTor.PowUpload" %>
<script runat="server">
	// Test page: sets each query value as a setting of the UploadID (or, with common=1, as a common setting),
	// converted to the type of the common value.
	protected void Page_Load(object sender, EventArgs e)
	{
		string id = Request.QueryString["UploadID"];
		foreach (string name in Request.QueryString.AllKeys)
		{
			if (name == "UploadID" || name == "common") continue;
			object common = Settings.CommonSettings[name];
			object value = common == null ? Request.QueryString[name] : Convert.ChangeType(Request.QueryString[name], common.GetType());
			if (Request.QueryString["common"] == "1") Settings.CommonSettings[name] = value;
			else Settings.SingleSettings[id][name] = value;
		}
		Response.Write("ok");
	}
</script>
