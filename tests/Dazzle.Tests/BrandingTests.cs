/*
 * Checks the branding helpers against the native library. Applying branding renames a form to the
 * brand name, and the core icon comes back at each requested size. Pinning the form's window
 * returns 0, and a library path that does not exist yields no handle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Xunit;

namespace Dazzle.Tests
{
    /// <summary>
    /// Dialog branding through the native branding library.
    /// </summary>
    public class BrandingTests
    {
        [Fact]
        public void ApplyBrandingSetsTheBrandNameAndGetsBothIcons()
        {
            using (Form form = new Form { Text = "plain" })
            {
                BrandingHelperUI.BrandingHelperUI.ApplyBranding(form);
                Assert.Equal(BrandingHelper.BrandingHelper.BrandName, form.Text);

                BrandingHelperUI.BrandingHelperUI helper = BrandingHelperUI.BrandingHelperUI.GetBrandingHelperUI();
                // Both icons use the same icon ID, so each request must come back at its own size,
                // 128 and 16.
                using (Icon big = helper.GetImage(BrandingHelperUI.BrandingHelperUI.CWA_CoreBrandingIcon, 128, 128))
                using (Icon small = helper.GetImage(BrandingHelperUI.BrandingHelperUI.CWA_CoreBrandingIcon, 16, 16))
                {
                    Assert.Equal(new Size(128, 128), big.Size);
                    Assert.Equal(new Size(16, 16), small.Size);
                }
                Assert.Equal(0, helper.UpdatePinProperty(form.Handle, "Dazzle.Tests"));
            }
        }

        [Fact]
        public void ALibraryThatIsMissingGivesNoHandle()
        {
            // A missing library with false passed must give IntPtr.Zero instead of throwing.
            Assert.Equal(IntPtr.Zero, BrandingHelper.BrandingHelper.GetBrandingDLLHandle("/nonexistent/libBrandingHelper.so", false));
        }
    }
}
