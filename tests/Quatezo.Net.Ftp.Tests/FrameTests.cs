using System;
using System.ComponentModel;
using Quatezo.Net;
using Xunit;

namespace Quatezo.Tests
{
	public class FrameTests
	{
		[Fact]
		public void NewFtpEndsInTheLicenceRefusal()
		{
			LicenseException e = Assert.Throws<LicenseException>(() => new Ftp());
			Assert.Equal(typeof(Ftp), e.LicensedType);
			// The refused instance is still finalized (Component): that must not fail either.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		[Fact]
		public void CloneOfAHelperMadeFtpEndsInTheLicenceRefusal()
		{
			using (Ftp ftp = TestFtp.Create())
			{
				Assert.Throws<LicenseException>(() => ftp.Clone());
			}
		}
	}
}
