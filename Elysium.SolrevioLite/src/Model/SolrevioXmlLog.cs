using System;
using System.IO;
using System.Xml.Serialization;

namespace Elysium.SolrevioLite.Model
{
    /// <summary>
    /// elybatch_log.xml, the log a translation component writes into its working folder (for an
    /// on-memory run "0_&lt;service id&gt;_on_memory" or "3_&lt;service id&gt;_on_memory").
    /// A writer component fills Writer, a reader component Reader; FileName is the full path of
    /// the file the component produced (the neutral file of a writer, the top file of a reader).
    /// Layout (UTF-8; other elements and attributes are ignored):
    /// <code>
    /// &lt;?xml version="1.0" encoding="utf-8"?&gt;
    /// &lt;ElyBatchLog&gt;
    ///   &lt;Writer&gt;
    ///     &lt;ProcessInfo&gt;
    ///       &lt;OutputFile FileName="C:\work\session\model.enf" /&gt;
    ///     &lt;/ProcessInfo&gt;
    ///   &lt;/Writer&gt;
    ///   &lt;Reader&gt;
    ///     &lt;ProcessInfo&gt;
    ///       &lt;OutputFile FileName="C:\out\model.stp" /&gt;
    ///     &lt;/ProcessInfo&gt;
    ///   &lt;/Reader&gt;
    /// &lt;/ElyBatchLog&gt;
    /// </code>
    /// </summary>
    [XmlRoot("ElyBatchLog")]
    public class SolrevioXmlLog
    {
        [XmlElement("Reader")]
        public SolrevioLog ReaderSolrevioLog { get; set; }

        [XmlElement("Writer")]
        public SolrevioLog WriterSolrevioLog { get; set; }

        public class SolrevioLog
        {
            public ProcessInfo ProcessInfo { get; set; }
        }

        public class ProcessInfo
        {
            public OutputFile OutputFile { get; set; }
        }

        public class OutputFile
        {
            [XmlAttribute]
            public string FileName { get; set; }
        }

        /// <summary>
        /// Reads the log; null when the file is missing, unreadable or not in this layout. The
        /// component may still hold the file open, so it is shared for reading and writing.
        /// </summary>
        public static SolrevioXmlLog Load(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return (SolrevioXmlLog)new XmlSerializer(typeof(SolrevioXmlLog)).Deserialize(stream);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                return null;
            }
        }
    }
}
