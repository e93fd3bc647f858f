using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

// Mono's test host can crash when xUnit starts the collections side by side, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DIHelper.Tests
{
    /// <summary>
    /// Gives the tests that write HKLM's ProfileList key one collection; the key is made for them
    /// when it is missing, and removed again when they are done.
    /// </summary>
    public class ProfileListFixture : IDisposable
    {
        public const string ProfileListPath = @"Software\Microsoft\Windows NT\CurrentVersion\ProfileList";
        private readonly bool m_bCreated;

        public ProfileListFixture()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProfileListPath))
            {
                m_bCreated = key == null;
            }
            Registry.LocalMachine.CreateSubKey(ProfileListPath).Dispose();
        }

        /// <summary>
        /// Sets the values, runs the test, and removes the values and subkeys again.
        /// </summary>
        public static void WithValues(Dictionary<string, string> values, string[] subKeys, Action test)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProfileListPath, true))
                {
                    foreach (KeyValuePair<string, string> value in values)
                    {
                        key.SetValue(value.Key, value.Value);
                    }
                    foreach (string subKey in subKeys)
                    {
                        key.CreateSubKey(subKey).Dispose();
                    }
                }
                test();
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProfileListPath, true))
                {
                    foreach (string name in values.Keys)
                    {
                        key.DeleteValue(name, false);
                    }
                    foreach (string subKey in subKeys)
                    {
                        key.DeleteSubKeyTree(subKey, false);
                    }
                }
            }
        }

        public void Dispose()
        {
            if (m_bCreated)
            {
                Registry.LocalMachine.DeleteSubKeyTree(ProfileListPath, false);
            }
        }
    }

    [CollectionDefinition("ProfileList")]
    public class ProfileListCollection : ICollectionFixture<ProfileListFixture>
    {
    }
}
