/*
 * Tests the Validators blocks and folder sizing, each in its own temp folder that is deleted
 * afterwards. Results land in a dictionary from path to a list of ScanResultInfo. Messages pulls
 * out the message texts for one path and throws KeyNotFoundException when the path has no entry.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DIHelper.Tests
{
    public class ValidatorsTests
    {
        private static string Text(string id)
        {
            return LocalResourceManager.Instance().GetString(id);
        }

        private static List<string> Messages(Dictionary<string, List<ScanResultInfo>> results, string path)
        {
            return results[path].ConvertAll(info => info.ErrorMsg);
        }

        [Fact]
        public void BlockAFilesOneMessageUnderEachFailingPath()
        {
            using (TempFolder folder = new TempFolder())
            {
                Dictionary<string, List<ScanResultInfo>> results = new Dictionary<string, List<ScanResultInfo>>();
                string longPath = Path.Combine(folder.Path, new string('a', 250));

                // Both calls share one dictionary and each failing path gets its own entry, so two
                // paths give two keys. The too-long path receives only IDS_41.
                Assert.True(Validators.DoValidations_Block_A(longPath, ref results, true));
                Assert.True(Validators.DoValidations_Block_A(folder.Path, ref results, true));

                Assert.Equal(2, results.Count);
                Assert.Equal(new List<string> { Text("IDS_41") }, Messages(results, longPath));
                // This machine's drives are not NTFS.
                Assert.Equal(new List<string> { Text("IDS_25") }, Messages(results, folder.Path));
            }
        }

        [Fact]
        public void BlockBFilesSourceErrorsUnderTheSource()
        {
            using (TempFolder folder = new TempFolder())
            {
                // The source folder is never created, so the equal and nested cases are found from
                // the paths alone.
                string source = Path.Combine(folder.Path, "source");
                string inside = Path.Combine(source, "inside");

                Dictionary<string, List<ScanResultInfo>> equal = new Dictionary<string, List<ScanResultInfo>>();
                Assert.True(Validators.DoValidations_Block_B(source, source, ref equal, false));
                Assert.Contains(Text("IDS_22"), Messages(equal, source));

                Dictionary<string, List<ScanResultInfo>> nested = new Dictionary<string, List<ScanResultInfo>>();
                Validators.DoValidations_Block_B(source, inside, ref nested, false);
                // A target inside the source files exactly one message, IDS_21, under the source
                // path.
                Assert.Equal(new List<string> { Text("IDS_21") }, Messages(nested, source));

                Dictionary<string, List<ScanResultInfo>> skipped = new Dictionary<string, List<ScanResultInfo>>();
                // With the extra trailing true, nothing is filed under the source at all.
                Validators.DoValidations_Block_B(source, inside, ref skipped, false, true);
                Assert.False(skipped.ContainsKey(source));
            }
        }

        [Fact]
        public void FolderSizeAddsNestedFilesAndSkipsLinkedFolders()
        {
            using (TempFolder folder = new TempFolder())
            using (TempFolder elsewhere = new TempFolder())
            {
                string nested = Path.Combine(folder.Path, "a", "b");
                Directory.CreateDirectory(nested);
                File.WriteAllBytes(Path.Combine(folder.Path, "one.bin"), new byte[100]);
                File.WriteAllBytes(Path.Combine(nested, "two.bin"), new byte[23]);
                File.WriteAllBytes(Path.Combine(elsewhere.Path, "linked.bin"), new byte[1000]);
                // ln -s makes a symbolic link to the other folder, so the test needs a Unix-like
                // host. WaitForExit makes sure the link exists before sizing starts.
                Process.Start("ln", "-s \"" + elsewhere.Path + "\" \"" + Path.Combine(folder.Path, "link") + "\"").WaitForExit();

                // The 100 bytes at the top plus the 23 in a/b give 123. The 1000 bytes behind the
                // link are not counted, or the total would be 1123.
                Assert.Equal(123UL, Validators.GetFolderSize(folder.Path));
            }
        }
    }
}
