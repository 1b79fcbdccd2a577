namespace ymc.Tests
{
    using System.Runtime.InteropServices;
    using ThreadMessaging;
    using Xunit;

    public class UtilsTests
    {
        /// <summary>
        /// In the Win32 layouts the descriptor's Control and the ACL's size, count and Sbz2 are
        /// 16-bit words, so Control sits at offset 2 and an ACL takes 8 bytes.
        /// </summary>
        [Fact]
        public void SecurityStructsMarshalToWin32Layouts()
        {
            Assert.Equal(2, Marshal.OffsetOf(typeof(SECURITY_DESCRIPTOR), "Control").ToInt32());
            Assert.Equal(8, Marshal.SizeOf(typeof(ACL)));
        }
    }
}
