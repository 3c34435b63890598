/*
 * Converts a compiled .dll into a new one by a round trip through text IL. The disassembler writes
 * Foo.il beside the input, and each ExternAssembly from the settings file rewrites that text in
 * turn. The first .publickey block is then cut out, and the assembler builds the output from the
 * edited Foo.il, optionally signing it with a key. LoadSettings fills the two static tool paths
 * that validatePaths then checks, so LoadSettings must run first. Main's return value is the
 * process exit code, and on the last step it is the assembler's own code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SLAsm {
    class Program {
        /// <summary>
        /// Empty until LoadSettings fills them; Main reads them only after that.
        /// </summary>
        public static string ILDisassembler { get; set; }
        public static string ILAssembler { get; set; }

        /// <summary>
        /// True only when both tool paths are non-empty and name existing files; a path that names
        /// a folder also fails File.Exists.
        /// </summary>
        private static bool validatePaths() {
            if( string.IsNullOrEmpty(ILDisassembler) )
                return false;

            if( !File.Exists(ILDisassembler))
                return false;

            if( string.IsNullOrEmpty(ILAssembler) )
                return false;

            if( !File.Exists(ILAssembler))
                return false;

            return true;
        }

        private static ExternAssembly[] LoadSettings() {
            try {
                // The settings file sits beside the assembly that defines ExternAssembly and is
                // named by swapping its extension: /bin/SLAsm.exe gives /bin/SLAsm.Settings.xml.
                // When it is missing, an empty array comes back and Main exits with -2.
                string pathOfSettings = Path.ChangeExtension(typeof(ExternAssembly).Assembly.Location, ".Settings.xml");
                if( !File.Exists(pathOfSettings) ) {
                    Console.WriteLine(string.Format("Error: Could not locate Settings File ('{0}')", pathOfSettings));
                    return new ExternAssembly[0];
                }

                XmlDocument docSettings = new XmlDocument();
                docSettings.Load(pathOfSettings);

                string path = Path.GetDirectoryName(pathOfSettings);
                // %path% stands for the settings file's folder, so the settings can name tools
                // relative to where they are installed; a missing attribute yields an empty
                // string, which validatePaths rejects.
                ILDisassembler = docSettings.DocumentElement.GetAttribute("ILDisassembler").Replace("%path%", path);

                // Prefer the IL Assembler located in the runtime directory.
                ILAssembler = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "ilasm.exe");
                // The settings attribute is read only when the runtime folder has no ilasm.exe.
                if( !File.Exists(ILAssembler) )
                    ILAssembler = docSettings.DocumentElement.GetAttribute("ILAssembler").Replace("%path%", path);


                // ExternAssembly elements count only when they are in the
                // ExternAssembly.NamespaceUrn namespace, which the prefix ns is bound to, and
                // carry a Name attribute; any others are skipped.
                XmlNamespaceManager nmgr = new XmlNamespaceManager(docSettings.NameTable);
                nmgr.AddNamespace("ns", ExternAssembly.NamespaceUrn);
                List<ExternAssembly> lstExt = new List<ExternAssembly>();
                foreach( XmlElement xe in docSettings.DocumentElement.SelectNodes("ns:ExternAssembly[@Name]", nmgr) ) {
                    ExternAssembly ea = ExternAssembly.FromXml(xe);
                    // Entries that FromXml reports as empty are dropped; if none remain, Main
                    // treats the settings as not loaded.
                    if (!ea.IsEmpty)
                        lstExt.Add(ea);
                }

                return lstExt.ToArray();
            } catch (Exception Ex) {
                Console.ForegroundColor = ConsoleColor.Red;   
                Console.WriteLine(string.Format("Unexpected Error!\n{0}", Ex.Message));
            } 

            return new ExternAssembly[0];
        }

        static int Main(string[] args) {
            // Help is printed with exit code 0 when there are no arguments or the first one is /?
            // or -?; the settings are not read in that case.
            if( args == null || args.Length == 0 || args[0].Equals(@"/?") || args[0].Equals(@"-?")) {
                Console.WriteLine(@"Usage: SLAsm.exe <AssemblyPath.dll> [/Key=<StrongNameKeyPath.snk>] [/Output=<TargetPath.dll>]");
                return 0;
            }

            // Settings and tool paths are checked before the input, so a bad setup is reported
            // even when the input is missing too. The exit codes are -2 here, -1 for bad tool
            // paths and -3 for a missing input.
            ExternAssembly[] exts = LoadSettings();
            if (exts.Length == 0) {
                Console.WriteLine("Could not load Assembly Settings");
                return -2;
            }

            if( !validatePaths() ) {
                Console.ForegroundColor = ConsoleColor.Red;   
                string strError = "Invalid paths set for IL Assembler / Disassembler\nPlease modify the SLAsm.Settings.xml file";
                Console.Error.WriteLine(strError);
                return -1;
            }

            string assemblyPath = null;
            string outputPath = null;
            string strongKeyPath = null;

            foreach( string arg in args ) {
                // An argument containing '=' is a switch, matched case-insensitively on the text
                // before the first '=': /KEY=a.snk sets the key path to a.snk. Unknown switches
                // are ignored; any other argument is the input, and the last such one wins.
                string[] tmp = arg.Split('=');
                if( tmp.Length > 1 ) {
                    switch( tmp[0].Trim().ToLower() ) {
                        case "/key":
                        strongKeyPath = tmp[1].Trim();
                        break;
                        case "/output":
                        outputPath = tmp[1].Trim();
                        break;
                    }
                    continue;
                }

                assemblyPath = tmp[0].Trim();
            }

            // Figure out the name and path of the IL code to generate
            if( string.IsNullOrEmpty(outputPath) ) {
                // The default output sits beside the input: /lib/Foo.dll becomes /lib/Foo.SL.dll.
                // With no input given, ChangeExtension returns null and the File.Exists check
                // below ends the run with -3.
                outputPath = Path.ChangeExtension(assemblyPath, ".SL.dll");
            }

            if( !File.Exists(assemblyPath) ) {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine("Error: Invalid Input assembly");
                return -3;
            }

            // First we disassemble the code
            {
                Process p = new Process();
                Console.WriteLine(string.Format("Disassembling '{0}'", assemblyPath));
                // The disassembler runs in the input's folder and gets the bare file name with
                // .dll appended, so /lib/Foo.dll gives the arguments "Foo.dll" /out:"Foo.il" and
                // the IL lands at /lib/Foo.il.
                p.StartInfo = new ProcessStartInfo(ILDisassembler, string.Format("\"{0}.dll\" /out:\"{0}.il\" /text /nobar", Path.GetFileNameWithoutExtension(assemblyPath)));
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.WorkingDirectory = Path.GetDirectoryName(assemblyPath);

                p.Start();
                p.WaitForExit();
                // Its output is shown only on a non-zero exit code, and the run goes on either
                // way; a failed disassembly surfaces as the missing .il file in the next step.
                if( p.ExitCode != 0 ) {
                    StringBuilder sb = new StringBuilder(p.StandardOutput.ReadToEnd());
                    if( sb.Length > 0 ) {
                        Console.WriteLine("Result from ILDAsm was:");
                        Console.WriteLine(sb.ToString());
                    }
                }
            }

            // Second we read in the file and remove mscorlib references and unsupported attributes
            {
                string pathIL = Path.Combine(Path.GetDirectoryName(assemblyPath), Path.GetFileNameWithoutExtension(assemblyPath) + ".il");
                if( File.Exists(pathIL) ) {
                    string strIL = File.ReadAllText(pathIL);

                    Console.WriteLine("Fixing Assembly references...");
                    // Each ExternAssembly gets the text produced by the one before it, in settings
                    // order.
                    foreach( ExternAssembly ext in exts ) {
                        strIL = ext.FixAssembly(strIL);
                    }

                    // Matches a .publickey = ( ... ) block. Inside the parentheses, any character
                    // but ')' and '/' is taken, and a // comment is consumed to the end of its
                    // line, so a ')' inside a trailing comment does not end the block early.
                    Regex regStrongKey = new Regex(@".publickey\s=\s\((?:[^\)/]|//[^\n]*)*\)", RegexOptions.Compiled);
                    Match keyMatch = regStrongKey.Match(strIL);
                    // A failed Match is not null but has Length 0, so only a real match gets here;
                    // just the first block is cut, by joining the text before and after it.
                    if( keyMatch != null && keyMatch.Length != 0 ) {
                        Console.WriteLine("Removing Strong name Key...");
                        StringBuilder sbPub = new StringBuilder(strIL.Length - keyMatch.Length);
                        sbPub.Append(strIL.Substring(0, keyMatch.Index));
                        sbPub.Append(strIL.Substring(keyMatch.Index + keyMatch.Length));
                        strIL = sbPub.ToString();
                    }
                    
                    // The edited IL overwrites the disassembler's file, and the assembler reads it
                    // from there by name.
                    File.WriteAllText(pathIL, strIL);
                } else {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Could not find IL code for assembly");
                    return -1;
                }
            }

            // Third: Re-Assemble the assembly 
            int exitCode;
            {
                // {0} is the input's file name without extension, found in the input's folder, and
                // {1} is the output path.
                string args_fmt = "\"{0}.il\" /dll /out:\"{1}\"";

                string resFile = Path.ChangeExtension(assemblyPath, ".res");
                // A Foo.res beside the input is linked back in as the resource file.
                if( File.Exists(resFile) ) {
                    args_fmt = "\"{0}.il\" /dll /resource:\"{0}.res\" /out:\"{1}\"";
                }

                if( !string.IsNullOrEmpty(strongKeyPath) ) {
                    // The key path is passed as given, so a relative path resolves against the
                    // assembler's working folder, which is the input's folder.
                    args_fmt += string.Format(" /key=\"{0}\"", strongKeyPath);
                }
                args_fmt = "/Quiet " + args_fmt;
                // The assembler runs in the input's folder, so a relative output is first made
                // absolute against SLAsm's own current folder: /Output=Bare.dll run from /work
                // gives /work/Bare.dll. A missing output folder is created.
                outputPath = Path.GetFullPath(outputPath);
                if (!Directory.Exists(Path.GetDirectoryName(outputPath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath));   
                
                Console.WriteLine("Re-Assembling File...");
                Process p = new Process();
                p.StartInfo = new ProcessStartInfo(ILAssembler, string.Format(args_fmt, Path.GetFileNameWithoutExtension(assemblyPath), outputPath));
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.WorkingDirectory = Path.GetDirectoryName(assemblyPath);
                p.Start();
                
                if( !p.HasExited ) {
                    p.WaitForExit();
                }
                // The assembler's exit code becomes SLAsm's own, so a failure such as an
                // unreadable key file returns that code rather than one of the negative ones.
                exitCode = p.ExitCode;
                if( exitCode != 0 )
                    Console.WriteLine("ILAsm Faild!");
                else
                    Console.WriteLine(string.Format("Silverlight Compatible Assembly created in: '{0}'", outputPath));
            }

            // Clean up
            File.Delete(Path.ChangeExtension(assemblyPath, ".il"));

            {
                // Like the .il file, any Foo.res beside the input is deleted after assembling,
                // whether or not the assembler succeeded.
                string resFile = Path.ChangeExtension(assemblyPath, ".res");
                if( File.Exists(resFile) )
                    File.Delete(resFile);
            }

            return exitCode;
        }
    }
}
