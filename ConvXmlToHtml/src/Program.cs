/*
 * Applies an XSLT stylesheet to an XML file and writes the transformed result to an output path,
 * all three taken from the command line.
 */
using System;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace ConvXmlToHtml {
    class Program {
        static int Main(string[] args) {
            // Arguments past the third are ignored; fewer than three exits with code 1.
            if (args.Length < 3) {
                Console.WriteLine("useage: ContXmlToHtml <xslfile> <xmlfile> <outputfile>");
                return 1;
            }
            XslCompiledTransform xslDoc = new XslCompiledTransform();
            xslDoc.Load(args[0]);
            xslDoc.Transform(args[1], args[2]);
            return 0;
        }
    }
}
