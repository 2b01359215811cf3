/*
 * Builds small package XML files from string helpers, loads each with McxDocument.LoadMcx and
 * checks the component graph that comes out. The checks cover the top component, instances and
 * their transforms, parent links, user attributes, external references and load warnings. Load
 * writes the XML to a temporary file, reads it into an XmlDocument and deletes the file before
 * parsing. Attr, Attrs, Comp and Inst only build text with single-quoted attributes, so values
 * passed to them must not contain quotes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Elysium.ComponentLib;
using Xunit;

namespace ComponentLib.Tests
{
    public class McxDocumentTests
    {
        static string Attr(string name, string value) => $"<UserAttribute><Name value='{name}'/><Value Type='ElString' value='{value}'/></UserAttribute>";

        static string Attrs(params string[] attrs) => "<UserAttributeArray>" + string.Concat(attrs) + "</UserAttributeArray>";

        static string Comp(string name, string type, string path, string inner = "", string extra = "") =>
            $"<Component Name='{name}' Type='{type}' SourceCADFileName='{path}' {extra}>{inner}</Component>";

        /// <summary>
        /// With no xform, no XForm element is written; that is how the second instance below gets
        /// XFormDefaultValue.
        /// </summary>
        static string Inst(string refStr, string userName = "", string xform = null) =>
            $"<Instance Ref='{refStr}' UserName='{userName}'>" + (xform == null ? "" : $"<XForm Elements='{xform}'/>") + "</Instance>";

        // As NgxConnector does: the package is a file, loaded into an XmlDocument and read with no
        // drawing key, output directory or system name.
        static McxDocument Load(string sourceSystemName, string topName, params string[] components)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mcx");
            File.WriteAllText(path, $"<Package SourceSystemName='{sourceSystemName}' TopComponentName='{topName}'><ComponentArray>" +
                string.Concat(components) + "</ComponentArray></Package>");
            var doc = new XmlDocument();
            doc.Load(path);
            File.Delete(path);
            // ExternalFileNameWithoutOutputDirectoryIsTheSourcePath passes null instead of the
            // empty third argument to cover a missing output directory.
            return McxDocument.LoadMcx(doc, "", "", "", false);
        }

        [Fact]
        public void LoadsTheAssemblyTreeWithInstancesAndAttributes()
        {
            const string xform = "1 0 0 0 0 1 0 0 0 0 1 0 5 0 0 1";
            var doc = Load("SolidWorks2020", "Top",
                Comp("Top", "ElAssembly", "/d/Top.sldasm", "<InstanceArray>" + Inst("Bolt:_P_", "Bolt-1", xform) + Inst("Bolt:_P_", "Bolt-2") + "</InstanceArray>",
                    @"TargetRelativePath='.\out\Top.x'"),
                Comp("Bolt", "ElPart", "/d/Bolt.sldprt", Attrs(Attr("Material", "Steel")), "ComponentNo='B-100'"));

            var top = doc.TopComponent;
            Assert.Equal("Top", top.ComponentName);
            Assert.Equal(Component.ComponentType.ElAssembly, top.Type);
            // The component's source system name loses the version suffix.
            Assert.Equal("SolidWorks", top.SourceSystemName);
            // The leading .\ of TargetRelativePath is dropped.
            Assert.Equal(@"out\Top.x", top.TargetCadFilePath);
            // Instances take their names from UserName and keep document order.
            Assert.Equal(new[] { "Bolt-1", "Bolt-2" }, top.Instances.Select(i => i.Name));
            Assert.Equal(new[] { xform, McxDocument.XFormDefaultValue }, top.Instances.Select(i => i.TransformationMatrix));
            var bolt = doc.SourceCadFilePathToComponent["/d/Bolt.sldprt"];
            // Both instances resolve to the same Bolt object, and Bolt lists Top once per
            // instance, so Parents can hold duplicates.
            Assert.All(top.Instances, i => Assert.Same(bolt, i.Child));
            Assert.Equal(new[] { top, top }, bolt.Parents);
            Assert.Equal("Steel", bolt.UserAttributes["Material"].Value);
            // ComponentNo is exposed as a user attribute under SystemProperty.ComponentPartNumber.
            Assert.Equal("B-100", bolt.UserAttributes[SystemProperty.ComponentPartNumber].Value);
        }

        [Fact]
        public void TopComponentPrefersFlaggedChildrenOfTheDummyTopThenDrawingThenAssembly()
        {
            // A dummy top assembly with an empty path holds one assembly and one part; flag sets
            // the part's $PdmTopComponentFlag.
            string[] Dummy(string flag) => new[] {
                Comp("__DummyTopAssembly__", "ElAssembly", "", "<InstanceArray>" + Inst("A:_A_") + Inst("P:_P_") + "</InstanceArray>"),
                Comp("A", "ElAssembly", "/d/A.iam"),
                Comp("P", "ElPart", "/d/P.ipt", Attrs(Attr("$PdmTopComponentFlag", flag))) };

            var flagged = Load("Inventor2020", "__DummyTopAssembly__", Dummy("1"));
            // With the flag at 1 the part becomes top and has no parents, so the dummy's link to
            // it is not kept, and the dummy's empty path is not keyed.
            Assert.Equal("P", flagged.TopComponent.ComponentName);
            Assert.Empty(flagged.TopComponent.Parents);
            Assert.False(flagged.SourceCadFilePathToComponent.ContainsKey(""));
            Assert.Equal("A", Load("Inventor2020", "__DummyTopAssembly__", Dummy("0")).TopComponent.ComponentName);

            // When a drawing and an assembly share the top name, the drawing wins, and its
            // ReferenceComponents entry resolves to the assembly by name and type.
            var drawing = Load("Inventor2020", "Top",
                Comp("Top", "ElAssembly", "/d/Top.iam"),
                Comp("Top", "ElDrawing", "/d/Top.idw", "<ReferenceComponents><Component Name='Top' Type='ElAssembly'/></ReferenceComponents>"));
            Assert.Equal(Component.ComponentType.ElDrawing, drawing.TopComponent.Type);
            Assert.Equal("/d/Top.iam", drawing.TopComponent.References.Single().SourceCadFilePath);
        }

        [Fact]
        public void ExternalReferencesAndLoadWarningsComeFromUserAttributes()
        {
            var doc = Load("SolidWorks2020", "X",
                Comp("X", "ElPart", "/d/X.sldprt", Attrs(
                    Attr("$ExternalReference", "/d/B.sldprt"), Attr("$ExternalReferenceStatus", "1"),
                    Attr("$ExternalReference", "/d/C.sldprt"), Attr("$ExternalReferenceStatus", "bad"),
                    Attr("$ExternalReference", "/d/Y.sldprt"), Attr("$ExternalReferenceStatus", "0"),
                    Attr("$PdmFileIncompletelyLoaded", "/d/C.sldprt"), Attr("$PdmDftViewIncompletelyLoaded", "v")), "UserName='X-user'"),
                Comp("Y", "ElPart", "/d/Y.sldprt", Attrs(Attr("$ExternalReference", "/d/X.sldprt"))));

            var x = doc.TopComponent;
            var y = doc.SourceCadFilePathToComponent["/d/Y.sldprt"];
            // X lists only Y, though it names three paths. Each status comes from the
            // $ExternalReferenceStatus that follows its path: 1 gives Broken, 0 gives InContext,
            // and bad gives OutOfContext.
            Assert.Equal(new[] { y }, x.ExternalReferences);
            Assert.Equal(Component.ExternalReferenceStatus.Broken, x.ExternalReferenceStatuses["/d/B.sldprt"]);
            Assert.Equal(Component.ExternalReferenceStatus.OutOfContext, x.ExternalReferenceStatuses["/d/C.sldprt"]);
            Assert.Equal(Component.ExternalReferenceStatus.InContext, x.ExternalReferenceStatuses["/d/Y.sldprt"]);
            // Y names a reference without its status: the unpaired list is dropped.
            Assert.Empty(y.ExternalReferences);
            // FileIncompletelyLoaded is keyed by the attribute's value, while
            // DrawingIncompletelyLoaded is keyed by the component's UserName rather than by v.
            Assert.Equal(new[] { "/d/C.sldprt" }, doc.FileIncompletelyLoaded.Keys);
            Assert.Equal(new[] { "X-user" }, doc.DrawingIncompletelyLoaded.Keys);
        }

        [Fact]
        public void CatiaV5DollarAttributesTakeTheNumberOfTheFollowingKnownComponent()
        {
            var doc = Load("CATIAV5R28", "Prod",
                Comp("Prod", "ElAssembly", "/c/Prod.CATProduct", Attrs(
                    Attr("$$Mass", "1"), Attr("$$Density", "2"), Attr(@"$$Q1\Color", "red"),
                    Attr("Other", "x"), Attr("$$Lone", "3"), Attr(@"$$Q9\Y", "4")), "ComponentNo='P1'"),
                Comp("Q", "ElPart", "/c/Q.CATPart", "", "ComponentNo='Q1'"));

            var keys = doc.TopComponent.UserAttributes.Keys.Where(k => k != SystemProperty.ComponentPartNumber);
            // A $$ name without a prefix takes the prefix of the next $$ attribute that has one,
            // if that prefix is a known ComponentNo. Mass and Density take Q1 from Color; Lone
            // stays bare because Q9 matches no component.
            Assert.Equal(new[] { @"$$Q1\Mass", @"$$Q1\Density", @"$$Q1\Color", "Other", "$$Lone", @"$$Q9\Y" }, keys);
            Assert.Equal("1", doc.TopComponent.UserAttributes[@"$$Q1\Mass"].Value);
        }

        [Fact]
        public void ExternalFileNameWithoutOutputDirectoryIsTheSourcePath()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mcx");
            File.WriteAllText(path, "<Package SourceSystemName='SolidWorks2020' TopComponentName='X'><ComponentArray>" +
                Comp("X", "ElPart", "/d/X.sldprt", Attrs(Attr("$ComponentExternalFileName", "ext/X.sldprt"))) + "</ComponentArray></Package>");
            var xml = new XmlDocument();
            xml.Load(path);
            File.Delete(path);

            var doc = McxDocument.LoadMcx(xml, "", null, "", false);
            // With no output directory, the $ComponentExternalFileName value becomes
            // SourceCadFilePath as written.
            Assert.Equal("ext/X.sldprt", doc.TopComponent.SourceCadFilePath);
        }

        [Fact]
        public void DeserializedComponentKeepsItsPropertiesAndUserAttributes()
        {
            var component = Load("SolidWorks2020", "Bolt",
                Comp("Bolt", "ElPart", "/d/Bolt.sldprt", Attrs(Attr("Material", "Steel")))).TopComponent;
            component.Properties["Mass"] = "2";

            // After the DataContractSerializer round trip, the copy keeps added Properties, the
            // UserFileName set at load, which reads Bolt here, and the user attributes.
            var serializer = new DataContractSerializer(typeof(Component));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, component);
            stream.Position = 0;
            var read = (Component)serializer.ReadObject(stream);

            Assert.Equal("2", read.Properties["Mass"]);
            Assert.Equal("Bolt", read.Properties["UserFileName"]);
            Assert.Equal("Steel", read.UserAttributes["Material"].Value);
        }
    }
}
