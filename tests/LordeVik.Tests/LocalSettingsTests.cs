/*
 * Round-trips values through LocalSettings under a unique application folder, then deletes that
 * folder. Keys are matched without regard to case, and only the value that SetBool(true) writes
 * reads back as true.
 */
using System;
using System.IO;
using LordeVik.WinForms;
using Xunit;

namespace LordeVik.Tests
{
    public class LocalSettingsTests
    {
        [Fact]
        public void SavedValuesComeBackAndBoolsReadOnlyOneAsTrue()
        {
            // A fresh GUID in the application name keeps this folder apart from real settings and
            // from other test runs.
            string app = "LordeVik.Tests-" + Guid.NewGuid().ToString("N");
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), app);
            try
            {
                var s = new LocalSettings(app);
                // The value holds '=' and a line break, to show that the saved format keeps such
                // text whole.
                s.Set("key.saved", "a=b\r\nc=");
                s.SetBool("key.remember", true);
                s.Set("key.autologin", "yes");
                s.Save();

                var loaded = new LocalSettings(app);
                // The key is read back with different casing, so lookups are case-insensitive.
                Assert.Equal("a=b\r\nc=", loaded.Get("KEY.Saved"));
                Assert.True(loaded.GetBool("key.remember"));
                // "yes" reads as false even when the default is true.
                Assert.False(loaded.GetBool("key.autologin", true));
                Assert.Equal("none", loaded.Get("missing", "none"));
                // A missing key returns the default that was passed in, for both strings and
                // bools.
                Assert.True(loaded.GetBool("missing", true));
            }
            finally
            {
                // The folder is removed even if an assertion fails.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
