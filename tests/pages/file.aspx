<%@ Page Language="C#" %>
<%@ Import Namespace="GalriTor.PowUpload" %>
<script runat="server">
	// Test page: uses the first uploaded file as a page would; each line tells what a call gave or threw.
	string Try(Func<object> call)
	{
		try { return Convert.ToString(call()); }
		catch (Exception ex) { return "threw " + ex.Message; }
	}

	string Md5(System.IO.Stream stream)
	{
		return BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(stream)).Replace("-", "").ToLower();
	}

	protected void Page_Load(object sender, EventArgs e)
	{
		UploadedFile file = new PowUpload(Request.QueryString["UploadID"]).Files[0];
		string folder = Server.MapPath("~/saved/");
		System.IO.Directory.CreateDirectory(folder);
		Response.Write("<pre>\n");
		Response.Write("safe: " + file.SafeFileName + "\n");
		Response.Write("extension: " + file.Extension + "\n");
		Response.Write("image: " + file.IsImage + " " + file.ImageWidth + "x" + file.ImageHeight + "\n");
		Response.Write("md5: " + file.GetHashMD5() + "\n");
		Response.Write("stream: " + Md5(file.InputStream) + "\n");
		file.CloseInputStream();
		Response.Write("copy: " + Try(delegate { file.CopyTo(folder + "copy-" + file.SafeFileName); return Md5(System.IO.File.OpenRead(folder + "copy-" + file.SafeFileName)); }) + "\n");
		Response.Write("copyAgain: " + Try(delegate { file.CopyTo(folder + "copy-" + file.SafeFileName); return "copied"; }) + "\n");
		System.IO.File.WriteAllText(folder + file.SafeFileName, "older");
		Response.Write("saveOver: " + Try(delegate { file.SaveAs(folder + file.SafeFileName); return "saved"; }) + "\n");
		Response.Write("save: " + Try(delegate { file.SaveAs(folder + file.SafeFileName, true); return Md5(System.IO.File.OpenRead(folder + file.SafeFileName)); }) + "\n");
		Response.Write("tempAfterSave: " + System.IO.File.Exists(file.TempFileName) + "\n");
		Response.Write("</pre>\n");
	}
</script>
