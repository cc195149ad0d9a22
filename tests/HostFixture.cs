using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace GalriTor.PowUpload.Tests
{
	/// <summary>Starts the example site with example/start (and the test pages) on a free loopback port.</summary>
	public class HostFixture : IDisposable
	{
		public readonly string Root, Site, BaseUrl;
		public readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
		readonly Process _host;

		public HostFixture()
		{
			Root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(Root, "example", "start"))) Root = Path.GetDirectoryName(Root);
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Site = Path.Combine(Path.GetTempPath(), "powupload-test-" + port);
			BaseUrl = "http://127.0.0.1:" + port + "/";
			ProcessStartInfo psi = new ProcessStartInfo("bash", "example/start " + port + " tests/pages") { WorkingDirectory = Root, UseShellExecute = false };
			psi.EnvironmentVariables["POWUPLOAD_SITE"] = Site;
			_host = Process.Start(psi);
			for (DateTime end = DateTime.Now.AddSeconds(180); ; Thread.Sleep(500))
			{
				try { if (Client.GetAsync(BaseUrl).Result.StatusCode == HttpStatusCode.OK) break; }
				catch { if (DateTime.Now > end || _host.HasExited) throw; }
			}
		}

		public void Dispose()
		{
			Process.Start("kill", "-TERM " + _host.Id).WaitForExit();
			_host.WaitForExit(30000);
			try { Directory.Delete(Site, true); } catch { }
		}

		/// <summary>Runs the action with more attributes on web.config's settings element, as a user would set them.
		/// The host restarts the application for each change of web.config.</summary>
		public void WithSettings(string attributes, Action action)
		{
			string path = Path.Combine(Site, "www", "web.config"), original = File.ReadAllText(path);
			try
			{
				RestartWith(path, original.Replace("<settings ", "<settings " + attributes + " "));
				action();
			}
			finally
			{
				RestartWith(path, original);
			}
		}

		void RestartWith(string path, string config)
		{
			string domain = Lines(Get("set.aspx"))["domain"];
			File.WriteAllText(path, config);
			for (DateTime end = DateTime.Now.AddSeconds(60); ; Thread.Sleep(300))
			{
				try { if (Lines(Get("set.aspx"))["domain"] != domain) break; }
				catch (AggregateException) { } // a request during the restart may fail
				Assert.True(DateTime.Now < end, "the application did not restart");
			}
		}

		/// <summary>What progress.aspx prints for the upload.</summary>
		public Dictionary<string, string> Progress(string id, string more = "")
		{
			return Lines(Get("progress.aspx?UploadID=" + id + more));
		}

		public string[] TempFiles()
		{
			return Directory.GetFiles(Path.Combine(Site, "temp"));
		}

		/// <summary>Starts a post and waits until the module writes its first file (status "Uploading files", a current file).</summary>
		public System.Threading.Tasks.Task<HttpResponseMessage> StartPost(string path, string id, params object[] namesAndValues)
		{
			System.Threading.Tasks.Task<HttpResponseMessage> post = Client.PostAsync(BaseUrl + path, Form(namesAndValues));
			for (DateTime end = DateTime.Now.AddSeconds(30); Progress(id)["currentFile"] == ""; Thread.Sleep(100))
				Assert.True(DateTime.Now < end && !post.IsCompleted, "the upload did not start");
			return post;
		}

		public string Get(string path)
		{
			return Client.GetStringAsync(BaseUrl + path).Result;
		}

		/// <summary>Posts a multipart form; a field whose value is a byte array is sent as a file named after its key.</summary>
		public HttpResponseMessage Post(string path, params object[] namesAndValues)
		{
			return Client.PostAsync(BaseUrl + path, Form(namesAndValues)).Result;
		}

		/// <summary>Posts a multipart form and gives the "key: value" lines of the answer.</summary>
		public Dictionary<string, string> PostLines(string path, params object[] namesAndValues)
		{
			return Lines(Post(path, namesAndValues));
		}

		public static MultipartFormDataContent Form(params object[] namesAndValues)
		{
			// The boundary goes unquoted in Content-Type, as browsers send it.
			string boundary = "----PowUploadTest" + Guid.NewGuid().ToString("N");
			MultipartFormDataContent form = new MultipartFormDataContent(boundary);
			form.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				// Quoted as browsers send them: name="field"; filename="file".
				string[] names = ((string)namesAndValues[i]).Split('|');
				byte[] bytes = namesAndValues[i + 1] as byte[];
				if (bytes == null) form.Add(new StringContent((string)namesAndValues[i + 1]), "\"" + names[0] + "\"");
				else form.Add(new ByteArrayContent(bytes), "\"" + names[0] + "\"", "\"" + names[names.Length - 1] + "\"");
			}
			return form;
		}

		/// <summary>The "key: value" lines that the pages print.</summary>
		public static Dictionary<string, string> Lines(string page)
		{
			Dictionary<string, string> lines = new Dictionary<string, string>();
			foreach (string line in page.Split('\n'))
			{
				int colon = line.IndexOf(": ");
				if (colon > 0) lines[line.Substring(0, colon).Trim()] = line.Substring(colon + 2).Trim();
			}
			return lines;
		}

		public static Dictionary<string, string> Lines(HttpResponseMessage response)
		{
			return Lines(response.Content.ReadAsStringAsync().Result);
		}

		public static byte[] Bytes(int length, int seed)
		{
			byte[] bytes = new byte[length];
			new Random(seed).NextBytes(bytes);
			return bytes;
		}

		public static string Md5(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in MD5.Create().ComputeHash(bytes)) sb.Append(b.ToString("x2"));
			return sb.ToString();
		}
	}

	[CollectionDefinition("host")]
	public class HostCollection : ICollectionFixture<HostFixture> { }
}
