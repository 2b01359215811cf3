/*
 * Drives the ConvXmlToHtml program by calling its Main through reflection with the stylesheet,
 * input and output paths. It checks the exit code, the HTML produced and the usage text printed
 * when arguments are missing.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ConvXmlToHtml.Tests
{
    public class ProgramTests
    {
        static int Run(params string[] args)
        {
            // Main is looked up as a non-public static method, and its return value is unboxed to
            // int, so it must return the exit code.
            var main = Assembly.Load("ConvXmlToHtml").GetType("ConvXmlToHtml.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void TransformsXmlWithTheStylesheet()
        {
            // A fresh folder holds a minimal stylesheet that emits one p element per log entry.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(dir, "log.xsl"),
                "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
                "<xsl:output method='html'/><xsl:template match='/'><html><body>" +
                "<xsl:for-each select='log/entry'><p><xsl:value-of select='.'/></p></xsl:for-each>" +
                "</body></html></xsl:template></xsl:stylesheet>");
            File.WriteAllText(Path.Combine(dir, "log.xml"), "<log><entry>first</entry><entry>second</entry></log>");

            // The arguments go in order: stylesheet, XML input, then HTML output.
            int code = Run(Path.Combine(dir, "log.xsl"), Path.Combine(dir, "log.xml"), Path.Combine(dir, "log.html"));

            Assert.Equal(0, code);
            string html = File.ReadAllText(Path.Combine(dir, "log.html"));
            Assert.Contains("<p>first</p>", html);
            Assert.Contains("<p>second</p>", html);
        }

        [Fact]
        public void TooFewArgumentsPrintsUsageAndReturnsOne()
        {
            var output = new StringWriter();
            var old = Console.Out;
            // Console.Out is swapped to capture the usage text and restored in finally, so a
            // failing assertion does not leave later tests writing into this writer.
            Console.SetOut(output);
            try {
                Assert.Equal(1, Run("only.xsl", "only.xml"));
            } finally {
                Console.SetOut(old);
            }
            Assert.Contains("useage", output.ToString());
        }
    }
}
