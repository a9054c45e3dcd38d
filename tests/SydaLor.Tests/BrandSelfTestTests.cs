/*
 * Runs BrandSelfTest after AppPaths.Init and expects zero failures.
 */
using SydaLor;
using Xunit;

namespace SydaLor.Tests
{
    public class BrandSelfTestTests
    {
        [Fact]
        public void CardCssCarriesEveryBrandColourItUses()
        {
            AppPaths.Init();
            Assert.Equal(0, BrandSelfTest.Run());
        }
    }
}
