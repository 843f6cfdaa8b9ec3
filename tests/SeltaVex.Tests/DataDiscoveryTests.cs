/*
 * Checks the pattern matcher by itself. Found text comes back as <ps><p>Name:match</p>...</ps>,
 * and success is reported through the ErrorDetail passed by ref.
 */
using DDEngine;
using Xunit;

namespace SeltaVex.Tests
{
    public class DataDiscoveryTests
    {
        /// <summary>
        /// One matcher serves the first test, with a regex, a case-sensitive string and a
        /// case-blind string pattern.
        /// </summary>
        private static readonly DataDiscovery s_objDataDiscovery = new DataDiscovery(new[]
        {
            ("SSN", Macro.REGULAREXP, @"\b\d{3}-\d{2}-\d{4}\b"),
            ("Codename", Macro.CASESENSITIVESTRING, "FALCON"),
            ("Confidential", Macro.STRING, "confidential")
        });

        [Fact]
        public void GetSensitiveInfo_GivesEachDistinctMatchOnceInOrderOfAppearance()
        {
            ErrorDetail objErrorDetail = new ErrorDetail();

            string strFound = s_objDataDiscovery.GetSensitiveInfo("CONFIDENTIAL: falcon, 123-45-6789, then FALCON and 123-45-6789 again", ref objErrorDetail);

            // CONFIDENTIAL keeps its own case, lowercase falcon is passed over, and the repeated
            // SSN is listed once.
            Assert.Equal("<ps><p>Confidential:CONFIDENTIAL</p><p>SSN:123-45-6789</p><p>Codename:FALCON</p></ps>", strFound);
            Assert.True(objErrorDetail.bIsSuccess);
            // 12-345-6789 does not fit the 3-2-4 digit shape, so nothing is found.
            Assert.Equal("<ps></ps>", s_objDataDiscovery.GetSensitiveInfo("falcon, 12-345-6789", ref objErrorDetail));
            Assert.True(objErrorDetail.bIsSuccess);
        }

        [Fact]
        public void GetSensitiveInfo_WithAnInvalidRegex_ReportsNoSuccess()
        {
            // The flag starts true, so the test shows it being cleared by the unparsable regex.
            ErrorDetail objErrorDetail = new ErrorDetail { bIsSuccess = true };

            new DataDiscovery(new[] { ("Broken", Macro.REGULAREXP, "([0-9]") }).GetSensitiveInfo("123", ref objErrorDetail);

            Assert.False(objErrorDetail.bIsSuccess);
        }
    }
}
