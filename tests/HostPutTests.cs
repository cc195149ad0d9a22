/*
 * Checks through the shared host the PUT and HEAD side of the module: a PUT body stored as a file,
 * a partial PUT found by HEAD and resumed for the same user, refusal of a bad Content-Range, a
 * header that names the file, the upload handler's sequence of calls, where errors are reported,
 * and how the licence shows on a page. Send builds each PUT or HEAD request with an optional body,
 * Content-Range and one extra header, while posts go through the fixture's helpers. Per-id
 * settings go through set.aspx or handler.aspx with an UploadID, and common settings are put back
 * in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace GalriTor.PowUpload.Tests
{
	/// <summary>PUT and HEAD resume, the upload handler, errors and logging, the licence: through the host.</summary>
	[Collection("host")]
	public class HostPutTests
	{
		readonly HostFixture _host;
		public HostPutTests(HostFixture host) { _host = host; }

		/// <summary>
		/// Content-Range is added to the content headers without validation, so even "bytes
		/// 2000-999/3000" reaches the server as written; it is only sent with a body.
		/// </summary>
		HttpResponseMessage Send(HttpMethod method, string path, byte[] body = null, string range = null, string header = null, string value = null)
		{
			HttpRequestMessage request = new HttpRequestMessage(method, _host.BaseUrl + path);
			if (body != null)
			{
				request.Content = new ByteArrayContent(body);
				if (range != null) request.Content.Headers.TryAddWithoutValidation("Content-Range", range);
			}
			if (header != null) request.Headers.Add(header, value);
			return _host.Client.SendAsync(request).Result;
		}

		[Fact]
		public void PutStoresTheBodyAsANewFile()
		{
			byte[] body = HostFixture.Bytes(3000, 20);
			// The path after upload.aspx names the file, and only its last segment "name.ext" is
			// kept; a new file answers 201 Created.
			HttpResponseMessage response = Send(HttpMethod.Put, "upload.aspx/some/path/name.ext?UploadID=put1", body);
			Assert.Equal(HttpStatusCode.Created, response.StatusCode);
			Dictionary<string, string> page = HostFixture.Lines(response);
			Assert.Equal("Upload completed", page["status"]);
			Assert.Equal("name.ext length=3000 md5=" + HostFixture.Md5(body) + " image=no", page["file"]);
		}

		[Fact]
		public void AnUnfinishedPutIsFoundByHeadAndResumedForItsUser()
		{
			byte[] whole = HostFixture.Bytes(3000, 21);
			// X-User then identifies the owner of a partial upload; being common, the setting is
			// cleared in finally.
			_host.Get("set.aspx?common=1&PUTHeaderForUserId=X-User");
			try
			{
				// Sends the first 1000 of 3000 bytes; the request completes though the file is
				// still partial.
				HttpResponseMessage first = Send(HttpMethod.Put, "upload.aspx/dir/resume.bin?UploadID=resume1", whole.Take(1000).ToArray(), "bytes 0-999/3000", "X-User", "alice");
				Assert.Equal("Upload completed", HostFixture.Lines(first)["status"]);

				// HEAD for the same path and user reports the 1000 stored bytes and a
				// Last-Modified date; another name or another user gets 404.
				HttpResponseMessage head = Send(HttpMethod.Head, "upload.aspx/dir/resume.bin?UploadID=head1", null, null, "X-User", "alice");
				Assert.Equal(HttpStatusCode.OK, head.StatusCode);
				Assert.Equal(1000, head.Content.Headers.ContentLength);
				Assert.NotNull(head.Content.Headers.LastModified);
				Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Head, "upload.aspx/dir/other.bin?UploadID=head2", null, null, "X-User", "alice").StatusCode);
				Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Head, "upload.aspx/dir/resume.bin?UploadID=head3", null, null, "X-User", "bob").StatusCode);

				// Bytes 1000-2999 resume the same file: the answer is 200, not 201, and all 3000
				// bytes hash like the original.
				HttpResponseMessage second = Send(HttpMethod.Put, "upload.aspx/dir/resume.bin?UploadID=resume2", whole.Skip(1000).ToArray(), "bytes 1000-2999/3000", "X-User", "alice");
				Assert.Equal(HttpStatusCode.OK, second.StatusCode);
				Assert.Contains(" length=3000 md5=" + HostFixture.Md5(whole) + " ", HostFixture.Lines(second)["file"]);

				// A file over 2 GB, its parts sent under one UploadID: the second part's range ends past what an int
				// holds, and the garbage collector then finalizes the record of the first part.
				Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Put, "upload.aspx/dir/huge.bin?UploadID=huge1", whole.Take(100).ToArray(), "bytes 0-99/3000000000", "X-User", "alice").StatusCode);
				// 2999999999 is above int.MaxValue, 2147483647; each part carries 100 bytes, so
				// HEAD below must report 200.
				Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "upload.aspx/dir/huge.bin?UploadID=huge1", whole.Skip(100).Take(100).ToArray(), "bytes 100-2999999999/3000000000", "X-User", "alice").StatusCode);
				// uploadclass.aspx with gc=1 and no id forces the collection named above before
				// the file is looked up again.
				_host.Get("uploadclass.aspx?gc=1");
				Assert.Equal(200, Send(HttpMethod.Head, "upload.aspx/dir/huge.bin?UploadID=huge2", null, null, "X-User", "alice").Content.Headers.ContentLength);
			}
			finally
			{
				_host.Get("set.aspx?common=1&PUTHeaderForUserId=");
			}
		}

		[Fact]
		public void AnUnsatisfiableRangeIsRefused()
		{
			// The range starts at 2000, past its end at 999.
			const string wrong = "bytes 2000-999/3000";
			HttpResponseMessage thrown = Send(HttpMethod.Put, "upload.aspx/dir/bad.bin?UploadID=range1", new byte[1000], wrong);
			Assert.Equal(HttpStatusCode.InternalServerError, thrown.StatusCode);
			Assert.Contains("Request have wrong Content-range header.", thrown.Content.ReadAsStringAsync().Result);

			// Without this setting the error is thrown and answered with 500; with it the same
			// request gets 416 and the message in lastError.
			_host.Get("set.aspx?UploadID=range2&throwErrorsImmediately=false");
			HttpResponseMessage answered = Send(HttpMethod.Put, "upload.aspx/dir/bad.bin?UploadID=range2", new byte[1000], wrong);
			Assert.Equal((HttpStatusCode)416, answered.StatusCode);
			Assert.EndsWith("Request have wrong Content-range header.", HostFixture.Lines(answered)["lastError"]);
		}

		[Fact]
		public void AHeaderNamesThePutFile()
		{
			_host.Get("set.aspx?UploadID=named2&PUTHeaderAbsoluteFilePath=X-File-Path");
			// The header's value is URL-decoded and its last segment replaces the name in the
			// path, so "/abs/from%20header.txt" gives "from header.txt".
			HttpResponseMessage response = Send(HttpMethod.Put, "upload.aspx/ignored.bin?UploadID=named2", new byte[10], null, "X-File-Path", "/abs/from%20header.txt");
			Assert.StartsWith("from header.txt length=10 ", HostFixture.Lines(response)["file"]);
		}

		[Fact]
		public void TheUploadHandlerIsCalledAndCanRefuse()
		{
			byte[] file = HostFixture.Bytes(3000, 22);
			string[] before = _host.TempFiles();
			// With read=1 handler.aspx prints the handler's call log for the id, each entry ended
			// by ";".
			Func<string, string> log = id => HostFixture.Lines(_host.Get("handler.aspx?UploadID=" + id + "&read=1"))["log"];

			_host.Get("handler.aspx?UploadID=handler1");
			Assert.Equal(HttpStatusCode.OK, _host.Post("upload.aspx?UploadID=handler1", "title", "x", "file1|a.bin", file).StatusCode);
			// Without read, handler.aspx sets up the handler for the id; a normal post logs the
			// start, each field, the file's start and end with its size, and the end of parsing.
			Assert.Equal("Start;Field title=x;File a.bin;EndFile a.bin 3000;EndParse;", log("handler1"));

			// start=False refuses at Start: nothing else is logged and the page gets no field.
			_host.Get("handler.aspx?UploadID=handler2&start=False");
			Dictionary<string, string> refused = _host.PostLines("upload.aspx?UploadID=handler2", "title", "x", "file1|a.bin", file);
			Assert.Equal("Upload rejected", refused["status"]);
			Assert.False(refused.ContainsKey("field title"));
			Assert.Equal("Start;EndParse;", log("handler2"));

			// file=False refuses the file; it is still read to its end (3000 bytes) but not saved,
			// and no temp file stays.
			_host.Get("handler.aspx?UploadID=handler3&file=False");
			Dictionary<string, string> rejected = _host.PostLines("upload.aspx?UploadID=handler3", "file1|a.bin", file);
			Assert.Equal("The original file was not saved.", rejected["posted file1"]);
			Assert.Equal("Start;File a.bin;EndFile a.bin 3000;EndParse;", log("handler3"));
			Assert.Equal(before, _host.TempFiles());

			_host.Get("handler.aspx?UploadID=handler4");
			// A temp path that cannot be created makes the handler log an Error naming the folder.
			_host.Get("set.aspx?UploadID=handler4&throwErrorsImmediately=false&tempPath=/proc/none/handler4");
			_host.Post("upload.aspx?UploadID=handler4", "file1|a.bin", file);
			Assert.StartsWith("Start;Error The folder /proc/none/handler4", log("handler4"));

			// A handler that keeps the parse error: the upload, POST or PUT, still ends in error.
			_host.Get("handler.aspx?UploadID=handler6&rethrow=False");
			_host.Get("set.aspx?UploadID=handler6&tempPath=/proc/none/handler6");
			Assert.Equal("An error was occured", _host.PostLines("upload.aspx?UploadID=handler6", "file1|a.bin", file)["status"]);
			_host.Get("handler.aspx?UploadID=handler7&rethrow=False");
			_host.Get("set.aspx?UploadID=handler7&tempPath=/proc/none/handler7");
			Assert.Equal("An error was occured", HostFixture.Lines(Send(HttpMethod.Put, "upload.aspx/dir/h.bin?UploadID=handler7", file))["status"]);

			_host.Get("handler.aspx?UploadID=handler5");
			_host.Get("set.aspx?UploadID=handler5&bandwidthLimit=50000");
			// The slowed post lets the cancel arrive while the file is being read, so Cancel
			// appears with no EndFile.
			Task<HttpResponseMessage> post = _host.StartPost("upload.aspx?UploadID=handler5", "handler5", "file1|c.bin", HostFixture.Bytes(300000, 23));
			_host.Progress("handler5", "&cancel=1");
			post.Wait();
			Assert.Equal("Start;File c.bin;Cancel;EndParse;", log("handler5"));
		}

		[Fact]
		public void ErrorsGoToThePageOrToLastErrorAndToTheEventLog()
		{
			// logExceptions=true puts the thrown error into the event log as an entry of type 1
			// naming the folder.
			_host.Get("set.aspx?UploadID=error1&tempPath=/proc/none/error1&logExceptions=true");
			HttpResponseMessage thrown = _host.Post("upload.aspx?UploadID=error1", "file1|a.bin", new byte[100]);
			Assert.Equal(HttpStatusCode.InternalServerError, thrown.StatusCode);
			Assert.Contains("The folder /proc/none/error1\\ does not exist and cannot be created!", thrown.Content.ReadAsStringAsync().Result);
			Assert.Contains(EventLog(), entry => entry.Contains("EntryType: 1") && entry.Contains("/proc/none/error1"));

			_host.Get("set.aspx?UploadID=error2&tempPath=/proc/none/error2&throwErrorsImmediately=false");
			// Without throwing, the page gets the error status and the message in lastError, and
			// no event log entry names this id.
			Dictionary<string, string> page = _host.PostLines("upload.aspx?UploadID=error2", "file1|a.bin", new byte[100]);
			Assert.Equal("An error was occured", page["status"]);
			Assert.Equal("The folder /proc/none/error2\\ does not exist and cannot be created!", page["lastError"]);
			Assert.DoesNotContain(EventLog(), entry => entry.Contains("/proc/none/error2"));

			// writeDebugLogs is set only through web.config, so WithSettings rewrites it around
			// the post; the trace for the id appears as an entry of type 4.
			_host.WithSettings("writeDebugLogs=\"true\"", delegate
			{
				_host.Post("upload.aspx?UploadID=debug1", "file1|a.bin", new byte[100]);
				Assert.Contains(EventLog(), entry => entry.Contains("EntryType: 4") && entry.Contains("Personal trace for id=debug1"));
			});
		}

		string[] EventLog()
		{
			// Reads every .log file under the site's eventlog folder, subfolders included, whole,
			// so entries can be matched by text.
			return Directory.GetFiles(Path.Combine(_host.Site, "eventlog"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
		}

		[Fact]
		public void ThePageSeesATrialLicenceWithoutASerialAndWithAWrongOne()
		{
			const string trial = "Trial License. Days remaining: ";
			// An empty serial gives a trial licence with 0 days; a wrong serial from the page is
			// named in the type, and the finally block clears it for later pages.
			Dictionary<string, string> none = HostFixture.Lines(_host.Get("license.aspx?serial="));
			Assert.StartsWith(trial, none["type"]);
			Assert.Equal("0", none["days"]);
			try
			{
				Dictionary<string, string> inCode = HostFixture.Lines(_host.Get("license.aspx?serial=code-key"));
				Assert.StartsWith("Trial License. Wrong key: code-key! Days remaining: ", inCode["type"]);
				Assert.Equal("0", inCode["days"]);
			}
			finally
			{
				_host.Get("license.aspx?serial=");
			}
			// A key in web.config is shown as the page's serial and is judged wrong the same way.
			_host.WithSettings("serialKey=\"config-key\"", delegate
			{
				Dictionary<string, string> configured = HostFixture.Lines(_host.Get("license.aspx"));
				Assert.Equal("config-key", configured["serial"]);
				Assert.StartsWith("Trial License. Wrong key: config-key! Days remaining: ", configured["type"]);
				Assert.Equal("0", configured["days"]);
			});
		}
	}
}
