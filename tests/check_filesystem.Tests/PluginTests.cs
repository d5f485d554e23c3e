/*
 * Runs the built plugin through dotnet as a separate process for each case and checks its exit
 * code and trimmed standard output. Each test gets its own temporary root, which Tree fills with
 * zero-filled files of chosen sizes and Dispose removes afterwards. With filesize=512 the chosen
 * sizes make 1024 and 512 pass and 513, 100 and 3 count as corrupt. Exit codes follow the Nagios
 * convention: 0 OK, 2 critical, 3 unknown.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace check_filesystem_e.Tests
{
    // Each test starts the built plugin as its own process, since it ends with Environment.Exit.
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh folder and tests
        /// never share files.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("check_filesystem_").FullName;

        public void Dispose()
        {
            // Recursive, because Tree leaves nested subfolders under root.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Creates each file and any parent folders, then returns root; for example sub/deep/f2.dat
        /// becomes root/sub/deep/f2.dat holding Size zero bytes.
        /// </summary>
        private string Tree(params (string Name, int Size)[] files)
        {
            foreach (var file in files)
            {
                string full = Path.Combine(root, file.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllBytes(full, new byte[file.Size]);
            }
            return root;
        }

        /// <summary>
        /// Each argument goes into ArgumentList separately, so paths need no quoting. All output is
        /// read before waiting, so a full pipe cannot stall the child.
        /// </summary>
        private static (int Code, string Output) Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "check_filesystem.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Trimmed so that a trailing newline does not break exact comparisons.
            return (process.ExitCode, output.Trim());
        }

        [Fact]
        public void ScanWithoutCorruptFilesIsOk()
        {
            string dir = Tree(("f1.dat", 1024), ("sub/deep/f2.dat", 512), ("sub/note.txt", 7));
            // The filter leaves note.txt out, so only the two .dat files are counted.
            var result = Run("subdir=" + dir, "filename=*.dat", "filesize=512");
            Assert.Equal(0, result.Code);
            Assert.Equal("OK: 2 files scaned in " + dir + " No corrupt files found", result.Output);
        }

        [Fact]
        public void ScanNamesEveryCorruptFile()
        {
            string dir = Tree(("f1.dat", 1024), ("a/bad.dat", 513), ("b/c/bad2.dat", 100));
            var result = Run("subdir=" + dir, "filename=*.dat", "filesize=512");
            Assert.Equal(2, result.Code);
            // The paths come after the last " - " and are checked with Contains, not in a fixed
            // order.
            Assert.StartsWith("CRITICAL: 3 files scanned in " + dir + " - 2 Files are corrupt - ", result.Output);
            Assert.Contains(Path.Combine(dir, "a", "bad.dat"), result.Output);
            Assert.Contains(Path.Combine(dir, "b", "c", "bad2.dat"), result.Output);
            // Guards against a separator left after the last listed path.
            Assert.False(result.Output.EndsWith(" -"));
        }

        [Fact]
        public void ExcludedFolderIsNotScanned()
        {
            string dir = Tree(("f1.dat", 1024), ("a/x/bad.dat", 513), ("b/bad2.dat", 100));
            // exclude=b drops b and everything under it, so two files are scanned and only
            // a/x/bad.dat is reported.
            var result = Run("subdir=" + dir, "filename=*.dat", "filesize=512", "exclude=b");
            Assert.Equal(2, result.Code);
            Assert.Equal("CRITICAL: 2 files scanned in " + dir + " - 1 Files are corrupt - " + Path.Combine(dir, "a", "x", "bad.dat"), result.Output);
            // Excluding both a and b leaves only f1.dat, which passes.
            Assert.Equal(0, Run("subdir=" + dir, "filename=*.dat", "filesize=512", "exclude=a,b").Code);
            // A trailing separator on subdir must still let the exclusions match.
            Assert.Equal(0, Run("subdir=" + dir + Path.DirectorySeparatorChar, "filename=*.dat", "filesize=512", "exclude=a,b").Code);
        }

        [Fact]
        public void DebugPrintsTheScan()
        {
            string dir = Tree(("f1.dat", 1024), ("sub/bad.dat", 3));
            var result = Run("subdir=" + dir, "filename=*.dat", "filesize=512", "debug");
            // Echoes the arguments, then each folder path followed by its tab-indented verdicts,
            // which show only the file names.
            Assert.Contains("Subdir: " + dir + "\nFilename:*.dat\nFilesize:512\n" + dir + "\n\tOK: f1.dat\n" + Path.Combine(dir, "sub") + "\n\tCORRUPT: bad.dat\n", result.Output);
        }

        [Theory]
        [InlineData("version", "check_filesystem - Revision: 1.2")]
        [InlineData("usage", "check_filesystem subdir=PATH filename=VALUE filesize=VALUE")]
        [InlineData("help", "check_filesystem plugin for Nagios monitors integrity")]
        public void InfoArgumentsPrintTheirTextAndExitUnknown(string arg, string text)
        {
            var result = Run(arg);
            Assert.Equal(3, result.Code);
            Assert.Contains(text, result.Output);
        }

        [Fact]
        public void TimeoutEndsTheScan()
        {
            // Two links back to root make the tree endless for a scan that follows them, so only
            // timeout=1 can end it.
            File.CreateSymbolicLink(Path.Combine(root, "l1"), root);
            File.CreateSymbolicLink(Path.Combine(root, "l2"), root);
            var result = Run("subdir=" + root, "filename=*.dat", "filesize=512", "timeout=1");
            Assert.Equal(3, result.Code);
            Assert.Equal("UNKNOWN: Plugin terminated. Timeout achieve (1 sec)", result.Output);
        }

        [Fact]
        public void ErrorsExitWithTheirCode()
        {
            string dir = Tree(("f1.dat", 1024));
            // A missing filesize is a usage error with exit 2 and no status prefix.
            Assert.Equal((2, "Arguments not set correctly or missing. Please use ARG=VALUE"), Run("subdir=" + dir, "filename=*.dat"));
            // A subdir that does not exist passes the runtime's exception message through under
            // UNKNOWN.
            var missing = Run("subdir=" + Path.Combine(dir, "nope"), "filename=*.dat", "filesize=512");
            Assert.Equal(3, missing.Code);
            Assert.StartsWith("UNKNOWN: Could not find a part of the path", missing.Output);
            // A non-numeric filesize gives the Visual Basic conversion message with exit 3.
            Assert.Equal((3, "UNKNOWN: Conversion from string \"abc\" to type 'Integer' is not valid."), Run("subdir=" + dir, "filename=*.dat", "filesize=abc"));
        }
    }
}
