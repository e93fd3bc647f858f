/*
 * Runs the library's folder-move checks on two command-line paths and reports through the exit
 * code: 1 for a wrong argument count, 0 or 2 otherwise. Block A runs on the source, then on the
 * target, and Block B on the pair, and all three file their messages into one dictionary keyed by
 * path.
 */
using System;
using System.Collections.Generic;
using DIHelper;

namespace Example
{
    /// <summary>
    /// Checks a planned folder move: Example.exe &lt;source folder&gt; &lt;target folder&gt;.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: Example.exe <source folder> <target folder>");
                return 1;
            }
            string source = args[0];
            string target = args[1];

            Dictionary<string, List<ScanResultInfo>> dictionaryScanResult = new Dictionary<string, List<ScanResultInfo>>();
            Validators.DoValidations_Block_A(source, ref dictionaryScanResult, true);
            Validators.DoValidations_Block_A(target, ref dictionaryScanResult, false);
            // Only this result picks exit code 0 or 2. Block A's results show only through the
            // shared dictionary, which is printed path by path with indented messages.
            bool bIsError = Validators.DoValidations_Block_B(source, target, ref dictionaryScanResult, false);

            if (!bIsError)
            {
                Console.WriteLine("No check failed: the folder can be moved.");
                return 0;
            }
            foreach (KeyValuePair<string, List<ScanResultInfo>> entry in dictionaryScanResult)
            {
                Console.WriteLine(entry.Key);
                foreach (ScanResultInfo sInfo in entry.Value)
                {
                    Console.WriteLine("  " + sInfo.ErrorMsg);
                }
            }
            return 2;
        }
    }
}
