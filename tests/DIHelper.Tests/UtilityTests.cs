/*
 * Tests Utility's registry-backed folder locations and its path checks. The location test runs in
 * the ProfileList collection and reads and writes values there through
 * ProfileListFixture.WithValues. The path tests compare each out message with the string-table
 * entry looked up by the same id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DIHelper.Tests
{
    [Collection("ProfileList")]
    public class UtilityFolderLocationTests
    {
        private const string ValueName = "DIHelperTestsLocation";

        [Fact]
        public void FolderLocationRoundTripsIsCombinedAndExpanded()
        {
            // Listing the test value with an empty string makes WithValues delete it afterwards,
            // including whatever SetFolderLocationInRegistry writes to it.
            Dictionary<string, string> values = new Dictionary<string, string> { { "ProfilesDirectory", @"C:\Users" }, { ValueName, "" } };
            ProfileListFixture.WithValues(values, new string[0], () =>
            {
                try
                {
                    Assert.True(Utility.SetFolderLocationInRegistry(ValueName, @"D:\Data"));
                    Assert.Equal(@"D:\Data", Utility.GetFolderLocationFromRegistry(ValueName));

                    Utility.SetFolderLocationInRegistry(ValueName, "Data");
                    // A relative location is joined to ProfilesDirectory, so Data reads back as
                    // C:\Users combined with Data by Path.Combine.
                    Assert.Equal(Path.Combine(@"C:\Users", "Data"), Utility.GetFolderLocationFromRegistry(ValueName));

                    Environment.SetEnvironmentVariable("DIHELPER_TESTS_DRIVE", "E:");
                    Utility.SetFolderLocationInRegistry(ValueName, @"%DIHELPER_TESTS_DRIVE%\Data");
                    // Environment variables in the stored value are expanded on reading, so
                    // %DIHELPER_TESTS_DRIVE%\Data becomes E:\Data.
                    Assert.Equal(@"E:\Data", Utility.GetFolderLocationFromRegistry(ValueName));

                    Assert.Equal("", Utility.GetFolderLocationFromRegistry("DIHelperTestsNotSet"));
                }
                finally
                {
                    // Clearing the variable keeps it from reaching later tests in the process.
                    Environment.SetEnvironmentVariable("DIHELPER_TESTS_DRIVE", null);
                }
            });
        }
    }

    public class UtilityPathTests
    {
        private static string Text(string id)
        {
            return LocalResourceManager.Instance().GetString(id);
        }

        [Fact]
        public void IsValidPathRejectsTooLongPathsAndDriveRoots()
        {
            string sErrorMessage;
            // A name of 250 characters under the temp folder yields message IDS_41 while the
            // method still returns true. The root / yields IDS_30.
            Assert.True(Utility.IsValidPath(Path.Combine(Path.GetTempPath(), new string('a', 250)), out sErrorMessage));
            Assert.Equal(Text("IDS_41"), sErrorMessage);

            Assert.True(Utility.IsValidPath("/", out sErrorMessage));
            Assert.Equal(Text("IDS_30"), sErrorMessage);
        }

        [Fact]
        public void DirectoryExistsNamesTheMissingFolder()
        {
            string missing = Path.Combine(Path.GetTempPath(), "DIHelperTests-missing-" + Guid.NewGuid().ToString("N"));
            string sErrorMessage;
            Assert.False(Utility.DirectoryExists(missing, out sErrorMessage));
            // IDS_27 is a format string whose first slot takes the missing path and whose second
            // takes a line break.
            Assert.Equal(String.Format(Text("IDS_27"), missing, Environment.NewLine), sErrorMessage);
        }

        [Fact]
        public void OutOfDiskSpaceMarkerIsFoundWhereItIsLookedFor()
        {
            using (TempFolder folder = new TempFolder())
            {
                Assert.False(Utility.IsOutOfDiskSpaceFilePresent(folder.Path));
                string markerFolder = Path.Combine(folder.Path, "DataIgloo", "RegistryData");
                Directory.CreateDirectory(markerFolder);
                // An empty file is enough, since only its presence at that nested place counts.
                File.WriteAllText(Path.Combine(markerFolder, "OutofDiskSpace.txt"), "");
                Assert.True(Utility.IsOutOfDiskSpaceFilePresent(folder.Path));
            }
        }

        [Fact]
        public void IsRemovableDeviceRefusesAFixedDrive()
        {
            string sErrorMessage;
            Assert.False(Utility.IsRemovableDevice(Path.GetTempPath(), out sErrorMessage));
            Assert.Equal(Text("IDS_26"), sErrorMessage);
        }
    }
}
