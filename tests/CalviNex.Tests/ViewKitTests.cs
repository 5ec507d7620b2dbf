/*
 * Checks three view-kit helpers: parsing edit values as unsigned integers, the wording of a failed
 * integer read, and listing the languages that have string resources.
 */
using System.Linq;
using System.Resources;
using UI.ViewKit;
using Xunit;

namespace CalviNex.Tests
{
    public class ViewKitTests
    {
        /// <summary>
        /// Text is accepted with surrounding spaces. Negative values, values above 4294967295 such
        /// as 5000000000, non-numeric text and null all fail and leave the output at 0.
        /// </summary>
        [Theory]
        [InlineData(" 42 ", true, 42u)]
        [InlineData(7, true, 7u)]
        [InlineData(-1, false, 0u)]
        [InlineData(5000000000L, false, 0u)]
        [InlineData("abc", false, 0u)]
        [InlineData(null, false, 0u)]
        public void UInt32ReadsTextAndNumbersInRangeOnly(object editValue, bool ok, uint expected)
        {
            Assert.Equal(ok, SettingsValueReader.TryUInt32(editValue, out var value));
            Assert.Equal(expected, value);
        }

        [Fact]
        public void ReadFailureNamesTheFieldFromTheStringTable()
        {
            string error = null;
            Assert.False(SettingsValueReader.ReadInt32("x", "PortLabel", out _, ref error));
            Assert.DoesNotContain("!!Settings_Msg_ReadFailed!!", error);
            Assert.Contains("PortLabel", error);
        }

        [Fact]
        public void LanguagesListOnlyCulturesWithResources()
        {
            var resources = new ResourceManager("UI.ViewKit.Resources.Strings", typeof(ViewText).Assembly);
            // Only en is expected to remain of the three candidates, so this check fails if ko or
            // de resources are added to the assembly.
            var names = LanguageCatalog.Available(resources, new[] { "en", "ko", "de" }).Select(c => c.CultureName);
            Assert.Equal(new[] { "en" }, names);
        }
    }
}
