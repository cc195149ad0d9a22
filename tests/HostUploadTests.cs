/*
 * Posts one field and two files of different sizes to upload.aspx through the shared host and
 * checks that the page gets the field and each file with its name, length and MD5 hash, neither
 * read as an image.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace GalriTor.PowUpload.Tests
{
	[Collection("host")]
	public class HostUploadTests
	{
		readonly HostFixture _host;
		public HostUploadTests(HostFixture host) { _host = host; }

		[Fact]
		public void PostedFilesAndFieldReachTheUploadPage()
		{
			byte[] one = HostFixture.Bytes(3000, 1), two = HostFixture.Bytes(70000, 2);
			Dictionary<string, string> lines = _host.PostLines("upload.aspx?UploadID=post1", "title", "hello", "file1|one.bin", one, "file2|two.bin", two);
			Assert.Equal("Upload completed", lines["status"]);
			Assert.Equal("hello", lines["form title"]);
			Assert.Equal("one.bin length=3000 md5=" + HostFixture.Md5(one) + " image=no", lines["file file1"]);
			Assert.Equal("two.bin length=70000 md5=" + HostFixture.Md5(two) + " image=no", lines["file file2"]);
		}
	}
}
