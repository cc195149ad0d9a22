<%@ Page Language="C#" %>
<script runat="server">
	protected string UploadID = Guid.NewGuid().ToString("N");
</script>
<html>
<head><title>PowUpload example</title></head>
<body>
	<h1>Upload files</h1>
	<form method="post" enctype="multipart/form-data" action="upload.aspx?UploadID=<%= UploadID %>" target="_blank">
		<p>Title: <input type="text" name="title" /></p>
		<p>File 1: <input type="file" name="file1" /></p>
		<p>File 2: <input type="file" name="file2" /></p>
		<p><input type="submit" value="Upload" /></p>
	</form>
	<p>Progress of this upload: <a href="progress.aspx?UploadID=<%= UploadID %>" target="_blank">progress.aspx?UploadID=<%= UploadID %></a></p>
</body>
</html>
