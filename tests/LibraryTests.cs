/*
 * Calls the library directly, without the host: how GetSafeName cuts and cleans file names, and
 * how per-id settings fall back on the common value.
 */
using System;
using GalriTor.PowUpload;
using Xunit;

namespace GalriTor.PowUpload.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void SafeNameCutsEitherSeparatorRemovesInvalidCharsAndKeepsTheLast255()
		{
			Assert.Equal("c.txt", UploadedFile.GetSafeName(@"a/b\c.txt"));
			Assert.Equal("c.txt", UploadedFile.GetSafeName(@"a\b/c.txt"));
			// The colon, "?" and "*" are dropped rather than replaced.
			Assert.Equal("Cname.txt", UploadedFile.GetSafeName("C:na?m*e.txt"));
			// 300 x's plus ".txt" make 304 characters; keeping the last 255 leaves a name ending
			// in "x.txt".
			string longName = new string('x', 300) + ".txt";
			string safe = UploadedFile.GetSafeName(@"dir\" + longName);
			Assert.Equal(255, safe.Length);
			Assert.EndsWith("x.txt", safe);
		}

		[Fact]
		public void SingleSettingsWinForTheirIdAndTheCommonValueServesTheOthers()
		{
			Assert.Equal(-1, Settings.CommonSettings[Settings.SettingsParams.BandwidthLimit]);
			Settings.SingleSettings["one"][Settings.SettingsParams.BandwidthLimit] = 5000;
			try
			{
				Assert.Equal(5000, Settings.SingleSettings["one"][Settings.SettingsParams.BandwidthLimit]);
				Assert.Equal(-1, Settings.SingleSettings["other"][Settings.SettingsParams.BandwidthLimit]);
			}
			finally
			{
				// Clearing keeps the per-id value from reaching later tests.
				Settings.SingleSettings.Clear();
			}
		}
	}
}
