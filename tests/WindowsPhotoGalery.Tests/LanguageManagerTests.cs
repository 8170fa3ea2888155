/*
 * Checks that each listed key resolves to something other than the key itself, and that a date
 * round-trips through mainDateFormat and the culture named by propCultureInfo.
 */
using System;
using System.Globalization;
using Xunit;

namespace WindowsPhotoGalery.Tests
{
    public class LanguageManagerTests
    {
        [Fact]
        public void HungarianHasEveryKeyAndTheDateFormatParsesBack()
        {
            string[] keys = { "propInvalidFile", "propCultureInfo", "mainDateFormat", "dialogIconFN",
                              "dialogPNGFilter", "dialogIconFilter", "dialogIconSave" };
            foreach (string key in keys)
                Assert.NotEqual(key, LanguageManager.Get(key));

            // PropertiesPanel parses the date it shows to open its date editor.
            DateTime day = new DateTime(2024, 5, 17);
            DateTime parsed;
            // A day above 12 cannot pass as a month, so a format that swaps day and month fails
            // this parse.
            Assert.True(DateTime.TryParse(day.ToString(LanguageManager.Get("mainDateFormat")),
                CultureInfo.GetCultureInfo(LanguageManager.Get("propCultureInfo")), DateTimeStyles.None, out parsed));
            Assert.Equal(day, parsed);
        }
    }
}
