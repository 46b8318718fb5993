/*
 * Checks the byte-size formatters: HumanReadableSize divides by 1000 or 1024 and truncates to a
 * whole number, choosing its suffix set separately, while SIFormattedSize and IECFormattedSize fix
 * both choices.
 */
using Xunit;

namespace fw_update_ui.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void HumanReadableSizeDividesByTheMultiplierAndTruncates()
        {
            // The examples in its comment.
            Assert.Equal("1 kiB", Utils.HumanReadableSize(1536, si_suffixes: false, si_multiplier: false));
            Assert.Equal("1 MB", Utils.HumanReadableSize(1500000, si_suffixes: true, si_multiplier: true));
            Assert.Equal("999 bytes", Utils.SIFormattedSize(999));
            // The suffix set and the multiplier are chosen independently.
            Assert.Equal("1 kB", Utils.HumanReadableSize(1024, si_suffixes: true, si_multiplier: false));
        }

        [Fact]
        public void SIAndIECSizesDiffer()
        {
            Assert.Equal("512 GB", Utils.SIFormattedSize(512000000000));
            // 512000000000 / 1024^3 is about 476.8, truncated to 476; UInt64.MaxValue is just
            // under 16 EiB, so it prints 15.
            Assert.Equal("476 GiB", Utils.IECFormattedSize(512000000000));
            Assert.Equal("15 EiB", Utils.IECFormattedSize(System.UInt64.MaxValue));
        }
    }
}
