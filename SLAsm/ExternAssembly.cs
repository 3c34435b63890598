/*
 * Rewrites an ".assembly extern" block in IL text so that its public key token and version match
 * values read from a settings XML element. It then turns custom attribute lines that name listed
 * attribute types from that assembly into IL comments. FromXml builds the struct from the element,
 * and FixAssembly is the entry point. FixAssembly calls RemoveAttributes only when the extern
 * block is found; otherwise the text comes back unchanged.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace SLAsm {
    internal struct ExternAssembly {
        public const string NamespaceUrn = "urn:Silverlight-Assmblies/SLAsmSettings.xsd";

        public string Name { get; set; }
        public string PublicKeyToken { get; set; }
        public Version Version { get; set; }
        public string[] UnSupportedAttributes { get; set; }

        /// <summary>
        /// True for a default struct, or for one built by FromXml from a null element.
        /// </summary>
        public bool IsEmpty {
            get { return string.IsNullOrEmpty(Name); }
        }

        public string FixAssembly(string IL) {
            // The block runs from the name to the first closing brace, and only the first such
            // block is rewritten.
            Regex reg = new Regex(".assembly extern " + Name + @"\s*{[^}]*}");
            if( reg.IsMatch(IL) ) {
                Match m = reg.Match(IL);
                Console.WriteLine(string.Format("Fixing Assembly reference for '{0}'", Name));
                StringBuilder sb = new StringBuilder(IL.Length);
                sb.Append(IL.Substring(0,m.Index));   // Append the start of the doc. i.e. nothing more    

                string assDef = m.Value;

                // Add the Silverlight public key instead of the full.net.
                Regex regPubKey = new Regex(@".publickeytoken = \([^)]*\)", RegexOptions.Compiled);
                Match pubKeyMatch = regPubKey.Match(assDef);
                // If the block has no token line, none is added.
                if( pubKeyMatch != null && pubKeyMatch.Length > 0 ) {
                    StringBuilder sbTmp = new StringBuilder(assDef.Length);
                    sbTmp.Append(assDef.Substring(0, pubKeyMatch.Index));
                    sbTmp.Append(string.Format(@".publickeytoken = ({0})", PublicKeyToken));
                    sbTmp.Append(assDef.Substring(pubKeyMatch.Index + pubKeyMatch.Length));
                    assDef = sbTmp.ToString();
                }

                Regex regVersion = new Regex(@".ver \d+:\d+:\d+:\d+", RegexOptions.Compiled);
                Match m2 = regVersion.Match(assDef);
                if( m2 != null && m2.Length > 0 ) {
                    StringBuilder sbTmp = new StringBuilder(assDef.Length);
                    sbTmp.Append(assDef.Substring(0, m2.Index));
                    sbTmp.Append(string.Format(".ver {0}:{1}:{2}:{3}", Version.Major, Version.Minor, Version.Build, Version.Revision));
                    sbTmp.Append(assDef.Substring(m2.Index + m2.Length));
                    assDef = sbTmp.ToString();
                }

                // Append the fixed assembly definition
                sb.Append(assDef);

                // Append the end of the doc.
                sb.Append(IL.Substring(m.Index + m.Length));

                return RemoveAttributes(sb.ToString());
            }
            return IL;
        }

        private string RemoveAttributes(string IL) {
            if( UnSupportedAttributes == null || UnSupportedAttributes.Length == 0 )
                return IL;

            foreach( string s in UnSupportedAttributes ) {
                // This matches ".custom instance void [Name]Attr::.ctor(...) = ( ... )" up to the
                // end of the line where the blob closes. The blob may span several lines, and
                // Multiline lets $ stop at a line break.
                string tmpRegString = ".custom instance void \\[" + Name + @"\]" + s + @"::.ctor[^=]*=[\s]*\([^\)]*\)[^\n]*$";
                Regex reg = new Regex(tmpRegString, RegexOptions.Multiline);
                if( reg.IsMatch(IL) ) {
                    Console.WriteLine("Removing Unsupported Attribute " + s);
                    // Every match is replaced by one IL comment naming the attribute.
                    IL = reg.Replace(IL, "//SLASM: Removed Unsupported Attribute " + s);
                }
            }

            return IL;
        }


        public static ExternAssembly FromXml(XmlElement xElement) {
            ExternAssembly ret = new ExternAssembly();
            if( xElement != null ) {
                ret.Name = xElement.GetAttribute("Name");
                // GetAttribute returns an empty string when the attribute is missing, and the
                // Version constructor throws on that or on a malformed value.
                ret.Version = new Version(xElement.GetAttribute("Version"));
                ret.PublicKeyToken = xElement.GetAttribute("PublicKeyToken");

                List<string> unsupp = new List<string>();
                // The children sit in the NamespaceUrn namespace, so XPath needs a bound prefix;
                // an unprefixed name would match only elements with no namespace.
                XmlNamespaceManager nmgr = new XmlNamespaceManager(xElement.OwnerDocument.NameTable);
                nmgr.AddNamespace("ns", NamespaceUrn);
                foreach( XmlElement xe in xElement.SelectNodes("ns:UnsupportedAttribute", nmgr) ) {
                    if( !string.IsNullOrEmpty(xe.InnerText) ) {
                        unsupp.Add(xe.InnerText);
                    }
                }
                // Empty rather than null when there are no entries, so RemoveAttributes simply
                // returns.
                ret.UnSupportedAttributes = unsupp.ToArray();
            }
            return ret;
        }

    }
}
