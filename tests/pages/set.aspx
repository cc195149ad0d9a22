<%@ Page Language="C#" %>
<%@ Import Namespace="GalriTor.PowUpload" %>
<script runat="server">
	// Test page: sets each query value as a setting of the UploadID (or, with common=1, as a common setting),
	// converted to the type of the common value; show=name prints that common value. It also prints the application's domain.
	static readonly string Domain = Guid.NewGuid().ToString("N");

	protected void Page_Load(object sender, EventArgs e)
	{
		string id = Request.QueryString["UploadID"];
		foreach (string name in Request.QueryString.AllKeys)
		{
			if (name == "UploadID" || name == "common") continue;
			if (name == "show") { Response.Write(Request.QueryString[name] + ": " + Settings.CommonSettings[Request.QueryString[name]] + "\n"); continue; }
			object common = Settings.CommonSettings[name];
			object value = common == null ? Request.QueryString[name] : Convert.ChangeType(Request.QueryString[name], common.GetType());
			if (Request.QueryString["common"] == "1") Settings.CommonSettings[name] = value;
			else Settings.SingleSettings[id][name] = value;
		}
		Response.Write("ok\ndomain: " + Domain + "\n");
	}
</script>
