/*
 * Tests AppSettings values kept under a current-user registry key, and
 * LibraryResolver.ContainsFolder on a hand-written .library-ms file.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// AppSettings and LanguageManager share one registry key, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsPhotoGalery.Tests
{
    public class SettingsTests
    {
        const string SettingsKey = @"Software\TalneTor\WindowsPhotoGalery";

        [Fact]
        public void SettingIsPersistedAndMapUrlTemplateIsStoredOnFirstRead()
        {
            // The user's stored format is read first and put back in finally, so the test leaves
            // the real setting as it found it.
            string format = AppSettings.IconSaveFormat;
            try
            {
                AppSettings.IconSaveFormat = "PNG";
                Assert.Equal("PNG", AppSettings.IconSaveFormat);
            }
            finally
            {
                AppSettings.IconSaveFormat = format;
            }

            // CreateSubKey makes sure the key exists, and DeleteValue with false does not throw
            // when the value is already gone, so the next read starts with no stored URL.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SettingsKey))
                k.DeleteValue("OpenStreetMapUrl", false);
            string template = "https://www.openstreetmap.org/?mlat={0}&mlon={1}#map=16/{0}/{1}";
            // A read with no stored value must return the default template and also write it to
            // the registry, as the following lookup checks.
            Assert.Equal(template, AppSettings.OpenStreetMapUrl);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SettingsKey))
                Assert.Equal(template, k.GetValue("OpenStreetMapUrl"));
        }

        [Fact]
        public void LibraryContainsOnlyTheFoldersItLists()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wpg-lib-" + Guid.NewGuid().ToString("N"));
            // This path has the first one as a string prefix, so comparing folder paths by prefix
            // would wrongly report it as contained.
            string other = dir + "-other";
            Directory.CreateDirectory(dir);
            string library = Path.Combine(dir, "Pictures.library-ms");
            string notXml = Path.Combine(dir, "broken.library-ms");
            try
            {
                File.WriteAllText(library,
                    "<libraryDescription xmlns=\"http://schemas.microsoft.com/windows/2009/library\">" +
                    "<searchConnectorDescriptionList><searchConnectorDescription><simpleLocation>" +
                    "<url>" + new Uri(dir).AbsoluteUri + "</url>" +
                    "</simpleLocation></searchConnectorDescription></searchConnectorDescriptionList>" +
                    "</libraryDescription>");
                File.WriteAllText(notXml, "not xml <url>");

                Assert.True(LibraryResolver.ContainsFolder(library, dir));
                Assert.False(LibraryResolver.ContainsFolder(library, other));
                // A missing file and a file that is not XML must both give false rather than
                // throw.
                Assert.False(LibraryResolver.ContainsFolder(Path.Combine(dir, "missing.library-ms"), dir));
                Assert.False(LibraryResolver.ContainsFolder(notXml, dir));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
