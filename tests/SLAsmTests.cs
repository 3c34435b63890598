/*
 * Runs SLAsm.exe through mono in a fresh temporary folder for each case, on a copy of the contract
 * assembly, and compares the ildasm text of input and output. Exit codes are seen as the process
 * reports them, so Main's -1, -2 and -3 arrive as 255, 254 and 253.
 */
namespace WCFHelpers.Tests {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text.RegularExpressions;
    using Xunit;

    /// <summary>
    /// SLAsm.exe as users run it, under mono; its results are read with the ildasm beside it.
    /// </summary>
    public class SLAsmTests {
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string SLAsm = Path.Combine(BinDir, "SLAsm.exe");

        private static int Run(string fileName, string arguments, out string output) {
            var p = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard output is read to its end before standard error, so the text holds all of
            // stdout followed by all of stderr, not interleaved.
            output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }

        private static string RunSLAsm(string slasm, string arguments, int exitCode) {
            string output;
            Assert.Equal(exitCode, Run("mono", "\"" + slasm + "\" " + arguments, out output));
            return output;
        }

        private static string Disassemble(string path) {
            string il;
            Assert.Equal(0, Run(Path.Combine(BinDir, "ildasm"), "\"" + path + "\"", out il));
            return il;
        }

        private static string NewFolder() {
            // The GUID in N form is 32 hex digits without hyphens, giving each case its own
            // folder.
            string dir = Path.Combine(Path.GetTempPath(), "slasm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string CopyContract(string dir) {
            string dll = Path.Combine(dir, "WCFHelpers.Test.Contract.dll");
            File.Copy(Path.Combine(BinDir, "WCFHelpers.Test.Contract.dll"), dll);
            return dll;
        }

        [Fact]
        public void UsageWithoutAnAssembly() {
            foreach (string args in new[] { "", "/?", "-?" })
                Assert.StartsWith("Usage: SLAsm.exe", RunSLAsm(SLAsm, args, 0));
        }

        [Fact]
        public void ConvertsAnAssemblyBesideIt() {
            string dir = NewFolder();
            string dll = CopyContract(dir);
            RunSLAsm(SLAsm, "\"" + dll + "\"", 0);
            // After a successful run the intermediate .il is gone, and the output gets the default
            // name Foo.SL.dll beside the input.
            Assert.False(File.Exists(Path.Combine(dir, "WCFHelpers.Test.Contract.il")));

            string before = Disassemble(dll), after = Disassemble(Path.Combine(dir, "WCFHelpers.Test.Contract.SL.dll"));
            // Each rewritten extern reference must appear in the output's IL with exactly the
            // token and version given.
            foreach (string name in new[] { "mscorlib", "System.Runtime.Serialization" })
                Assert.Matches(@"\.assembly extern " + name + @"\s*{\s*\.publickeytoken = \(7C EC 85 D7 BE A7 79 8E \)[^\n]*\s*\.ver 2:0:5:0\s*}", after);
            Assert.Matches(@"\.assembly extern System.ServiceModel\s*{\s*\.publickeytoken = \(31 BF 38 56 AD 36 4E 35 \)[^\n]*\s*\.ver 2:0:5:0\s*}", after);
            Assert.Contains("TargetFrameworkAttribute", before);
            Assert.DoesNotContain("TargetFrameworkAttribute", after);
            Assert.Matches(@"\.hash algorithm 0x00008004\s*\.ver 1:0:0:0\s*}", after);
            // Exactly one .custom line, the TargetFrameworkAttribute, disappears, while method
            // headers and IL labels keep their counts, so the code itself is unchanged.
            Assert.Equal(Regex.Matches(before, @"^\s*\.custom ", RegexOptions.Multiline).Count - 1, Regex.Matches(after, @"^\s*\.custom ", RegexOptions.Multiline).Count);
            Assert.Equal(Regex.Matches(before, @"\.method |IL_\w+:").Count, Regex.Matches(after, @"\.method |IL_\w+:").Count);

            // The relative /Output resolves against the current folder set here.
            Environment.CurrentDirectory = dir;
            RunSLAsm(SLAsm, "\"" + dll + "\" /Output=Bare.dll", 0);
            Assert.True(File.Exists(Path.Combine(dir, "Bare.dll")));
        }

        [Fact]
        public void SignsWithAKeyIntoTheOutputAndRemovesTheStrongNameOfItsInput() {
            string dir = NewFolder();
            string dll = CopyContract(dir), key = Path.Combine(dir, "key.snk"), signed = Path.Combine(dir, "out", "Signed.dll");
            string output;
            // sn -k writes a new key pair; the output goes into an out folder that does not exist
            // yet, which SLAsm has to create.
            Assert.True(Run("sn", "-k \"" + key + "\"", out output) == 0, output);

            RunSLAsm(SLAsm, "\"" + dll + "\" /Key=" + key + " /Output=" + signed, 0);
            // With /Output given, no default .SL.dll is written beside the input.
            Assert.False(File.Exists(Path.Combine(dir, "WCFHelpers.Test.Contract.SL.dll")));
            Assert.Contains(".publickey = (", Disassemble(signed));

            // Converting the signed output again cuts its .publickey block; with no /Key the
            // result is unsigned and lands beside it as out/Signed.SL.dll.
            Assert.Contains("Removing Strong name Key", RunSLAsm(SLAsm, "\"" + signed + "\"", 0));
            Assert.DoesNotContain(".publickey = (", Disassemble(Path.Combine(dir, "out", "Signed.SL.dll")));

            // A missing key file makes the assembler exit with 1, which SLAsm returns as its own
            // code.
            Assert.Contains("ILAsm Faild!", RunSLAsm(SLAsm, "\"" + dll + "\" /Key=" + Path.Combine(dir, "no-such-key.snk"), 1));
        }

        [Fact]
        public void ErrorExits() {
            Assert.Contains("Error: Invalid Input assembly", RunSLAsm(SLAsm, "/tmp/no-such-assembly.dll", 253));

            string dir = NewFolder(), slasm = Path.Combine(dir, "SLAsm.exe");
            File.Copy(SLAsm, slasm);
            // The settings are looked up beside the copied SLAsm.exe; a copy without them exits
            // with 254 even though the input is missing as well, because settings are checked
            // first.
            Assert.Contains("Could not load Assembly Settings", RunSLAsm(slasm, "/tmp/no-such-assembly.dll", 254));

            // With a real input but a disassembler path naming a file that does not exist, the run
            // exits with 255.
            File.WriteAllText(Path.Combine(dir, "SLAsm.Settings.xml"),
                File.ReadAllText(Path.Combine(BinDir, "SLAsm.Settings.xml")).Replace("%path%/ildasm-adapter", "%path%/no-such-ildasm"));
            Assert.Contains("Invalid paths set for IL Assembler / Disassembler", RunSLAsm(slasm, "\"" + CopyContract(dir) + "\"", 255));
        }
    }
}
