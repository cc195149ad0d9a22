/*
 * Drives the example site through the shared HostFixture to check the POST side of the upload
 * module: progress reporting, cancelling, bandwidth throttling, request-size rules, which pages
 * the module takes, where the upload id comes from, the page's use of an uploaded file, and the
 * Upload class. Most tests first call set.aspx with their own UploadID to give only that upload
 * its settings, then post to a page and read back the "key: value" lines it prints, or poll
 * progress.aspx while a slowed post runs. Calls with common=1 are undone in a finally block so
 * that later tests on the same host see the earlier value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GalriTor.PowUpload.Tests
{
	/// <summary>The POST-side jobs through the host: progress, cancel, bandwidth, size rules, pages, files, the Upload class.</summary>
	[Collection("host")]
	public class HostPostTests
	{
		/// <summary>
		/// xUnit runs the classes of one collection one after another, so these tests never overlap
		/// on the single host process.
		/// </summary>
		readonly HostFixture _host;
		public HostPostTests(HostFixture host) { _host = host; }

		[Fact]
		public void ProgressGrowsWhileUploadingAndEndsCompleted()
		{
			// At 100000 bytes a second, the unit the rate test checks, the 300000-byte post lasts
			// about three seconds, long enough to poll several times.
			_host.Get("set.aspx?UploadID=progress1&bandwidthLimit=100000");
			// StartPost returns only once progress.aspx names a current file, so the first read
			// below already sees the upload under way.
			Task<HttpResponseMessage> post = _host.StartPost("upload.aspx?UploadID=progress1", "progress1", "file1|slow.bin", HostFixture.Bytes(300000, 3));
			Dictionary<string, string> p = _host.Progress("progress1");
			Assert.Equal("Uploading files", p["status"]);
			Assert.Equal("slow.bin", p["currentFile"]);
			List<long> seen = new List<long>();
			// Polls every 300 ms until the status leaves "Uploading files"; at about 100000 bytes
			// a second that gives roughly ten samples.
			for (; p["status"] == "Uploading files"; Thread.Sleep(300), p = _host.Progress("progress1"))
				seen.Add(long.Parse(p["uploaded"]));
			// Three distinct counts show the number moves during the upload, and comparing with
			// the sorted list shows it never goes down.
			Assert.True(seen.Distinct().Count() >= 3, "uploaded bytes seen: " + string.Join(",", seen));
			Assert.Equal(seen.OrderBy(n => n), seen);
			post.Wait();
			// After the response has arrived, the final record must show completion with uploaded
			// equal to total.
			Dictionary<string, string> end = _host.Progress("progress1");
			Assert.Equal("Upload completed", end["status"]);
			Assert.Equal(end["total"], end["uploaded"]);
		}

		/// <summary>
		/// close=0 asks for a plain cancel and close=1 for one that also closes the connection;
		/// each has its own final status.
		/// </summary>
		[Theory]
		[InlineData("0", "Upload canceled")]
		[InlineData("1", "Connection closed")]
		public void CancelSetsTheStatusAndRemovesTheTempFiles(string close, string status)
		{
			string id = "cancel" + close;
			// Temp files are compared by difference with this snapshot, so files that were there
			// before the test don't count.
			string[] before = _host.TempFiles();
			_host.Get("set.aspx?UploadID=" + id + "&bandwidthLimit=50000");
			// At 50000 bytes a second the 300000-byte file takes about six seconds, leaving time
			// to cancel while it is being written.
			Task<HttpResponseMessage> post = _host.StartPost("upload.aspx?UploadID=" + id, id, "title", "t", "file1|c.bin", HostFixture.Bytes(300000, 4));
			Assert.NotEmpty(_host.TempFiles().Except(before));
			// The cancel request answers with the new status; the post may then fail on the closed
			// connection, so its exception is caught, and afterwards the status must stay and the
			// new temp files be gone.
			Assert.Equal(status, _host.Progress(id, "&cancel=1&close=" + close)["status"]);
			try { post.Wait(); } catch (AggregateException) { }
			Assert.Equal(status, _host.Progress(id)["status"]);
			Assert.Empty(_host.TempFiles().Except(before));
		}

		[Fact]
		public void TheMeasuredRateFollowsTheBandwidthLimit()
		{
			// 40000 bytes a second for 400000 bytes gives about ten seconds, room for two
			// 1.5-second measurements and the change between them.
			_host.Get("set.aspx?UploadID=bw1&bandwidthLimit=40000");
			Task<HttpResponseMessage> post = _host.StartPost("upload.aspx?UploadID=bw1", "bw1", "file1|bw.bin", HostFixture.Bytes(400000, 5));
			// Rate is the growth of "uploaded" over the measured time, e.g. 60000 bytes in 1.5 s
			// gives 40000 bytes a second.
			Func<double> rate = delegate
			{
				long first = long.Parse(_host.Progress("bw1")["uploaded"]);
				Stopwatch watch = Stopwatch.StartNew();
				Thread.Sleep(1500);
				return (long.Parse(_host.Progress("bw1")["uploaded"]) - first) / watch.Elapsed.TotalSeconds;
			};
			double slow = rate();
			// bandwidth.aspx changes the limit of the running upload and echoes it; the pause lets
			// the new limit act before the second measurement.
			Assert.Equal("120000", HostFixture.Lines(_host.Get("bandwidth.aspx?UploadID=bw1&limit=120000"))["limit"]);
			Thread.Sleep(300);
			double fast = rate();
			post.Wait();
			// The first rate must lie within 40% of 40000, so 24000 to 56000; the second must be 2
			// to 4.5 times the first, around the threefold step from 40000 to 120000.
			Assert.InRange(slow / 40000, 0.6, 1.4);
			Assert.InRange(fast / slow, 2.0, 4.5);
		}

		[Fact]
		public void SizeRulesRejectSkipOrCloseTheUpload()
		{
			byte[] file = HostFixture.Bytes(3000, 6);
			// Below minRequestLengthProcess the module rejects the request, yet the page still
			// prints the title as "form title" and has no "field title" line.
			_host.Get("set.aspx?UploadID=min1&minRequestLengthProcess=100000");
			Dictionary<string, string> below = _host.PostLines("upload.aspx?UploadID=min1", "title", "small", "file1|a.bin", file);
			Assert.Equal("Upload rejected", below["status"]);
			Assert.Equal("small", below["form title"]);
			Assert.False(below.ContainsKey("field title"));

			string[] before = _host.TempFiles();
			// Over maxRequestLength the request is rejected and the file not saved, but the page
			// still gets the field and the file's name and length, and no temp file is left.
			_host.Get("set.aspx?UploadID=max1&maxRequestLength=1000");
			Dictionary<string, string> over = _host.PostLines("upload.aspx?UploadID=max1", "title", "big", "file1|a.bin", file);
			Assert.Equal("Upload rejected", over["status"]);
			Assert.Equal("Maximum request length exceeded.", over["lastError"]);
			Assert.Equal("The original file was not saved.", over["posted file1"]);
			Assert.Equal("big", over["form title"]);
			Assert.StartsWith("a.bin length=3000 ", over["file file1"]);
			Assert.Equal(before, _host.TempFiles());

			// This rule closes the connection, so the client call may throw; the error then shows
			// through uploadclass.aspx for the same id.
			_host.Get("set.aspx?UploadID=close1&maxRequestLengthToCloseConnection=1000");
			try { _host.Post("upload.aspx?UploadID=close1", "file1|a.bin", file); } catch (AggregateException) { }
			Assert.Equal("Connection closed", _host.Progress("close1")["status"]);
			Assert.Equal("UploadModule exception catch: Maximum request length exceeded.", HostFixture.Lines(_host.Get("uploadclass.aspx?UploadID=close1"))["lastError"]);

			// 4300 KB passes while ignoreHttpRuntimeMaxRequestLength is on and is refused once it
			// is off, so it is above the runtime's maximum request length.
			byte[] overRuntime = HostFixture.Bytes(4300 * 1024, 7);
			Assert.Equal("", _host.PostLines("upload.aspx?UploadID=runtime1", "file1|r.bin", overRuntime)["lastError"]);
			// A common setting, so the finally block turns it back on even if the assert fails.
			_host.Get("set.aspx?common=1&ignoreHttpRuntimeMaxRequestLength=false");
			try
			{
				Assert.Equal("Maximum request length exceeded.", _host.PostLines("upload.aspx?UploadID=runtime2", "file1|r.bin", overRuntime)["lastError"]);
			}
			finally
			{
				_host.Get("set.aspx?common=1&ignoreHttpRuntimeMaxRequestLength=true");
			}
		}

		[Fact]
		public void ProcessAndIgnorePagesChooseWhichPagesTheModuleTakes()
		{
			// Each case holds processPages, ignorePages and the status expected after posting to
			// upload.aspx; the last two leave the module's record at "Waiting for upload".
			string[][] cases =
			{
				new[] { "upl?ad.aspx", "", "Upload completed" },
				new[] { "u+d.aspx", "", "Upload completed" },
				new[] { "*.aspx", "up*", "Waiting for upload" },
				new[] { "progress.aspx", "", "Waiting for upload" },
			};
			for (int i = 0; i < cases.Length; i++)
			{
				string id = "pages" + i;
				// Escaping keeps "+" from being read as a space and lets "?" and "*" reach
				// set.aspx unchanged.
				_host.Get("set.aspx?UploadID=" + id + "&processPages=" + Uri.EscapeDataString(cases[i][0]) + "&ignorePages=" + Uri.EscapeDataString(cases[i][1]));
				Dictionary<string, string> page = _host.PostLines("upload.aspx?UploadID=" + id, "title", "t" + i, "file1|a.bin", HostFixture.Bytes(100, i));
				Assert.Equal(cases[i][2], page["status"]);
				// The title reaches the page in every case, whether or not the module handled the
				// post.
				Assert.Equal("t" + i, page["form title"]);
			}
		}

		[Fact]
		public void TheUploadIdComesFromItsQueryFieldOrFromTheContext()
		{
			// Renames the id's query field to "uid"; the finally block sets it back to UploadID,
			// which the other tests use.
			_host.Get("set.aspx?common=1&uploadIDQueryField=uid");
			try
			{
				_host.PostLines("upload.aspx?uid=named1", "file1|a.bin", HostFixture.Bytes(100, 8));
				Assert.Equal("Upload completed", _host.Progress("named1")["status"]);
			}
			finally
			{
				_host.Get("set.aspx?common=1&uploadIDQueryField=UploadID");
			}
			// With no id in the query at all, the module still handles the post and the Upload
			// class still sees one file.
			Dictionary<string, string> page = _host.PostLines("upload.aspx", "file1|a.bin", HostFixture.Bytes(100, 9));
			Assert.Equal("Upload completed", page["status"]);
			Assert.StartsWith("a.bin length=100 ", page["file file1"]);
			Assert.Equal("1 a.bin", _host.PostLines("uploadclass.aspx", "file1|a.bin", HostFixture.Bytes(100, 9))["files"]);
		}

		[Fact]
		public void ThePageUsesTheUploadedFile()
		{
			// A 3x2 PNG built in memory lets the page report it as an image with those sizes.
			System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(3, 2);
			MemoryStream png = new MemoryStream();
			bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
			byte[] image = png.ToArray(), data = HostFixture.Bytes(5000, 10);
			string[] before = _host.TempFiles();

			// The name carries a Windows path; the page's safe name keeps only "dot.png".
			Dictionary<string, string> page = _host.PostLines("file.aspx?UploadID=file1", "file1|C:\\pictures\\dot.png", image);
			Assert.Equal("dot.png", page["safe"]);
			Assert.Equal(".png", page["extension"]);
			Assert.Equal("True 3x2", page["image"]);
			string md5 = HostFixture.Md5(image);
			// The page reads the file four ways, and each result must equal the hash of the bytes
			// sent.
			Assert.Equal(new[] { md5, md5, md5, md5 }, new[] { page["md5"], page["stream"], page["copy"], page["save"] });
			// Copying or saving again to the same target fails because the file exists; after the
			// save no temp file remains.
			Assert.StartsWith("threw File ", page["copyAgain"]);
			Assert.EndsWith("already exists. Set the overwrite parameter to \"true\" to overwtite the file.", page["saveOver"]);
			Assert.Equal("False", page["tempAfterSave"]);
			Assert.True(File.Exists(Path.Combine(_host.Site, "www", "saved", "dot.png")));

			// Random bytes are not an image, so the page prints False and 0x0; neither post leaves
			// a temp file.
			Assert.Equal("False 0x0", _host.PostLines("file.aspx?UploadID=file2", "file1|data", data)["image"]);
			Assert.Equal(before, _host.TempFiles());
		}

		[Fact]
		public void TheUploadClassFindsDisposesAndRefusesUploads()
		{
			// Before any post the id is unknown: the Upload is not initialized and the error names
			// the id.
			Dictionary<string, string> unknown = HostFixture.Lines(_host.Get("uploadclass.aspx?UploadID=class1"));
			Assert.Equal("False", unknown["initialized"]);
			Assert.Equal("An upload process with the ID class1 has not been initialized.", unknown["error"]);

			Dictionary<string, string> posted = _host.PostLines("uploadclass.aspx?UploadID=class1", "file1|a.bin", HostFixture.Bytes(100, 11));
			Assert.Equal("True", posted["initialized"]);
			Assert.Equal("1 a.bin", posted["files"]);
			Assert.Equal("", posted["lastError"]);

			// dispose=1 disposes the record, after which the id is unknown again.
			Assert.Equal("False", HostFixture.Lines(_host.Get("uploadclass.aspx?UploadID=class1&dispose=1"))["afterDispose"]);
			Assert.Equal("False", HostFixture.Lines(_host.Get("uploadclass.aspx?UploadID=class1"))["initialized"]);

			// An Upload that a page made by id to look at a running upload is collected; the upload goes on.
			_host.Get("set.aspx?UploadID=class2&bandwidthLimit=100000");
			Task<HttpResponseMessage> post = _host.StartPost("upload.aspx?UploadID=class2", "class2", "file1|a.bin", HostFixture.Bytes(300000, 12));
			Assert.Equal("True", HostFixture.Lines(_host.Get("uploadclass.aspx?UploadID=class2"))["initialized"]);
			// gc=1 forces a collection after the page made its own Upload for the id; the running
			// upload must still be initialized and finish normally.
			Assert.Equal("True", HostFixture.Lines(_host.Get("uploadclass.aspx?UploadID=class2&gc=1"))["initialized"]);
			Dictionary<string, string> done = HostFixture.Lines(post.Result);
			Assert.Equal("Upload completed", done["status"]);
			Assert.StartsWith("a.bin length=300000 ", done["file file1"]);
		}
	}
}
