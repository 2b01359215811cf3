// Stand-in for the CAD translation kernel: the translation component elybatch.exe that every
// service of the definition pack names (Adapter\Batch\elybatch.exe in the module folder). It opens
// no CAD data. CadToCadTranslation and ScriptExecution (SolrevioLite) start it as
//   elybatch.exe -s<service id> -i"<input file>" -o"<output file>" -p"<parameter file>" -c"<ConfigSetting.xml>" -l"<log folder>"
// It reads the input file and the parameter file, writes the output file (a header naming the
// service, its type from ConfigSetting.xml, the input and the parameters, then the input's
// content), elybatch_log.xml (the layout SolrevioXmlLog reads) and elybatch.log in the log folder,
// and exits with 0, or 1 for a failure it detects (missing or empty input, missing parameter
// file, unknown service), or 2 for a bad command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Elybatch
{
    static class Program
    {
        static int Main(string[] args)
        {
            var options = new Dictionary<char, string>();
            foreach (var arg in args)
            {
                if (arg.Length >= 2 && arg[0] == '-')
                {
                    options[arg[1]] = arg.Substring(2).Trim('"');
                }
            }
            if (!"siopcl".All(options.ContainsKey))
            {
                Console.Error.WriteLine("usage: elybatch -s<service id> -i\"input\" -o\"output\" -p\"parameter file\" -c\"ConfigSetting.xml\" -l\"log folder\"");
                return 2;
            }
            string serviceId = options['s'], input = options['i'], output = options['o'], logFolder = options['l'];
            Directory.CreateDirectory(logFolder);
            var log = new StringBuilder();
            Action<string> write = line => log.AppendLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, serviceId, line));
            write("elybatch stand-in start: " + input + " -> " + output);
            write("license server: " + Environment.GetEnvironmentVariable("ELY_SEC_SERVER") + ":" + Environment.GetEnvironmentVariable("ELY_SEC_PORT"));

            string error = null;
            string type = FindServiceType(options['c'], serviceId);
            if (type == null)
            {
                error = "Service is not defined: " + serviceId;
            }
            else if (!File.Exists(options['p']))
            {
                error = "Parameter file not found: " + options['p'];
            }
            else if (!File.Exists(input))
            {
                error = "Input file not found: " + input;
            }
            else if (new FileInfo(input).Length == 0)
            {
                error = "Input file is empty: " + input;
            }
            if (error == null)
            {
                var parameters = File.ReadAllLines(options['p']).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
                var header = new StringBuilder();
                header.AppendLine("# translated by " + serviceId + " (" + type + ")");
                header.AppendLine("# from " + input);
                header.AppendLine("# parameters: " + string.Join(" ", parameters));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
                using (var stream = File.Create(output))
                {
                    var bytes = Encoding.UTF8.GetBytes(header.ToString());
                    stream.Write(bytes, 0, bytes.Length);
                    var content = File.ReadAllBytes(input);
                    stream.Write(content, 0, content.Length);
                }
                parameters.ForEach(line => write("parameter " + line));
                write("wrote " + output);
                WriteXmlLog(Path.Combine(logFolder, "elybatch_log.xml"), type, Path.GetFullPath(output));
            }
            else
            {
                write("Error: " + error);
                Console.Error.WriteLine(error);
            }
            int rc = error == null ? 0 : 1;
            write("end, rc=" + rc);
            File.AppendAllText(Path.Combine(logFolder, "elybatch.log"), log.ToString());
            return rc;
        }

        /// <summary>
        /// The type attribute (writer, reader, optimizer) of the service in ConfigSetting.xml; null when it is not there.
        /// </summary>
        static string FindServiceType(string configSettingPath, string serviceId)
        {
            try
            {
                var service = XDocument.Load(configSettingPath).Descendants("Service").FirstOrDefault(element => (string)element.Attribute("id") == serviceId);
                return service == null ? null : ((string)service.Attribute("type") ?? "optimizer");
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException)
            {
                return null;
            }
        }

        static void WriteXmlLog(string path, string type, string outputFile)
        {
            string element = type == "writer" ? "Writer" : type == "reader" ? "Reader" : "Optimizer";
            new XDocument(new XElement("ElyBatchLog",
                new XElement(element, new XElement("ProcessInfo", new XElement("OutputFile", new XAttribute("FileName", outputFile))))))
                .Save(path);
        }
    }
}
