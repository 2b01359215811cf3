/*
 * Holds a parsed component package: a graph of Component objects indexed by source CAD file path,
 * by path plus ConfigurationA, and by EPF name, with sorted sets that collect incompletely loaded
 * items. LoadMcx builds it from an XML package in three passes over
 * /Package/ComponentArray/Component: it creates the components, links their references and
 * instances, applies metadata driven by user attributes, and then picks the top component.
 * CreateMcxSkeleton, AddComponentToMcx and AddSimulationToMcx write that same XML layout. Merge
 * and MergeToMasterComponent fold graphs together, rewiring parents, children and references
 * through FindSameComponent. Only the DataMember strings and ComponentList are serialized, and
 * OnDeserialized rebuilds the path maps and parent links from ComponentList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Runtime.Serialization;
using System.IO;

namespace Elysium.ComponentLib {
	/// <summary>
	/// SourceCadFilePathToComponent and SourceCadFilePathToMultipleComponents must stay in step,
	/// and AddComponent updates both. FindSameComponent checks the first map and then indexes the
	/// second, so a path held in only one of them makes the lookup disagree or throw.
	/// </summary>
	[DataContract]
	public class McxDocument {
		/// <summary>
		/// Gives the order of the sixteen space-separated numbers in an XForm Elements string; each
		/// token names a matrix entry by its two indices.
		/// </summary>
		public const string XFormFormat = "11 21 31 41 12 22 32 42 13 23 33 43 14 24 34 44";
		/// <summary>
		/// LoadMcx uses this when an Instance has no XForm or an empty Elements value. Read in
		/// XFormFormat order, it puts 1 at entries 11, 22, 33 and 44 and 0 everywhere else, which
		/// is the identity matrix.
		/// </summary>
		public const string XFormDefaultValue = "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1";

		/// <summary>
		/// TopComponent resolves this key in SourceCadFilePathToComponent. LoadMcx sets it to the
		/// chosen top's path, or to an empty string when no candidate is found.
		/// </summary>
		[DataMember] public string TopComponentFilePath { get; set; }
		/// <summary>
		/// Keeps the raw SourceSystemName attribute text, whereas the systemName used inside
		/// LoadMcx is the parsed name returned by ConvertSourceSystemName.
		/// </summary>
		[DataMember] public string OriginalCadName { get; private set; }
		/// <summary>
		/// Only IsCapturer reads this value.
		/// </summary>
		[DataMember] public string TargetSystemName { get; private set; }
		[DataMember] public string OutputDirectory { get; private set; }

		/// <summary>
		/// Holds one component per source path. When several configurations share a path, the last
		/// one added wins here, while all of them survive in SourceCadFilePathToMultipleComponents.
		/// </summary>
		public Dictionary<string, Component> SourceCadFilePathToComponent { get; set; }
		/// <summary>
		/// Holds, for each source path, at most one component per ConfigurationA value; see
		/// UpdateMultipleComponents.
		/// </summary>
		public Dictionary<string, List<Component>> SourceCadFilePathToMultipleComponents { get; set; }
		/// <summary>
		/// Only LoadMcx fills this, from non-empty EPFName attributes; AddComponent and
		/// OnDeserialized do not touch it.
		/// </summary>
		public Dictionary<string, Component> EPFNameToComponent { get; private set; }

		/// <summary>
		/// All four sorted dictionaries work as sorted sets: only the keys matter, and every value
		/// LoadMcx stores in them is an empty string.
		/// </summary>
		public SortedDictionary<string, string> FileIncompletelyLoaded { get; private set; }
		public SortedDictionary<string, string> DrawingIncompletelyLoaded { get; private set; }
		public SortedDictionary<string, string> ComponentIncompletelyLoaded { get; private set; }
		public SortedDictionary<string, string> InstanceIncompletelyLoaded { get; private set; }

		/// <summary>
		/// The only serialized form of the graph. LoadMcx leaves it unset, and OnDeserialized
		/// rebuilds both path maps and the parent links from it.
		/// </summary>
		[DataMember] public List<Component> ComponentList { get; set; }

		/// <summary>
		/// Starts with empty maps; add components through AddComponent so that both path indexes
		/// stay in step.
		/// </summary>
		public McxDocument() {
			SourceCadFilePathToComponent = new Dictionary<string, Component>();
			SourceCadFilePathToMultipleComponents = new Dictionary<string, List<Component>>();
			EPFNameToComponent = new Dictionary<string, Component>();
			FileIncompletelyLoaded = new SortedDictionary<string, string>();
			DrawingIncompletelyLoaded = new SortedDictionary<string, string>();
			ComponentIncompletelyLoaded = new SortedDictionary<string, string>();
			InstanceIncompletelyLoaded = new SortedDictionary<string, string>();
		}

		/// <summary>
		/// Adopts the caller's dictionary object as SourceCadFilePathToComponent without copying
		/// it, but leaves SourceCadFilePathToMultipleComponents empty, so the two indexes start out
		/// of step.
		/// </summary>
		public McxDocument(string topComponentFilePath, string originalCadName, string targetSystemName, Dictionary<string, Component> sourceCadFilePathToComponent) {
			TopComponentFilePath = topComponentFilePath;
			OriginalCadName = originalCadName;
			TargetSystemName = targetSystemName;
			SourceCadFilePathToComponent = sourceCadFilePathToComponent;
			SourceCadFilePathToMultipleComponents = new Dictionary<string, List<Component>>();
			EPFNameToComponent = new Dictionary<string, Component>();
			FileIncompletelyLoaded = new SortedDictionary<string, string>();
			DrawingIncompletelyLoaded = new SortedDictionary<string, string>();
			ComponentIncompletelyLoaded = new SortedDictionary<string, string>();
			InstanceIncompletelyLoaded = new SortedDictionary<string, string>();
		}

		/// <summary>
		/// DataContractSerializer does not run constructors, so this method rebuilds both path
		/// maps. All components are registered first, so the second loop can resolve every
		/// ChildComponentFilePathList entry. Child paths missing from the list are skipped, and
		/// each child that is found gets the owning component added as a parent.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context) {
			SourceCadFilePathToComponent = new Dictionary<string, Component>();
			SourceCadFilePathToMultipleComponents = new Dictionary<string, List<Component>>();

			if (ComponentList != null) {
				ComponentList.ForEach((component) => AddComponent(component));
				ComponentList.ForEach((component) => {
					component.ChildComponentFilePathList.ForEach((childComponentFilePath) => {
						if (SourceCadFilePathToComponent.ContainsKey(childComponentFilePath)) {
							SourceCadFilePathToComponent[childComponentFilePath].AddParent(component);
						}
					});
				});
			}
		}

		/// <summary>
		/// Registers a component under its source path: it becomes the primary entry for that path,
		/// replacing any earlier one, and joins the per-configuration list.
		/// </summary>
		public void AddComponent(Component component) {
			SourceCadFilePathToComponent[component.SourceCadFilePath] = component;
			UpdateMultipleComponents(SourceCadFilePathToMultipleComponents, component);
		}

		/// <summary>
		/// Keeps at most one component per ConfigurationA in a path's list by removing any entry
		/// with the same configuration and appending the new one. Example: [A(cfg X), B(cfg Y)]
		/// plus C(cfg X) becomes [B, C].
		/// </summary>
		private static void UpdateMultipleComponents(Dictionary<string, List<Component>> sourceCadFilePathToMultipleComponents, Component component) {
			if (sourceCadFilePathToMultipleComponents.TryGetValue(component.SourceCadFilePath, out List<Component> comps)) {
				if (comps.Exists(comp => comp.ConfigurationA == component.ConfigurationA)) {
					comps.RemoveAll(comp => comp.ConfigurationA == component.ConfigurationA);
				}
				comps.Add(component);
			} else {
				sourceCadFilePathToMultipleComponents[component.SourceCadFilePath] = new List<Component> { component };
			}
		}

		/// <summary>
		/// Null when TopComponentFilePath is not a key of SourceCadFilePathToComponent.
		/// </summary>
		public Component TopComponent {
			get {
				if (SourceCadFilePathToComponent.TryGetValue(TopComponentFilePath, out Component component)) {
					return component;
				}
				return null;
			}
		}

		/// <summary>
		/// True only when TargetSystemName matches "ENF" exactly and case-sensitively. IsBuilder is
		/// its negation, so a package with no target name counts as a builder.
		/// </summary>
		public bool IsCapturer {
			get {
				return TargetSystemName == "ENF";
			}
		}

		public bool IsBuilder {
			get {
				return !IsCapturer;
			}
		}

		/// <summary>
		/// Walks the tree depth-first in pre-order, starting from TopComponent when child is
		/// omitted. The action receives (component, its parent), with a null parent for the
		/// starting node. There is no visited set, so a component reachable through several parents
		/// is visited once per path, each time with that path's parent.
		/// </summary>
		public void TraverseComponentTree(Action<Component, Component> action, Component child = null, Component parent = null) {
			if (child == null)
				child = TopComponent;

			action(child, parent);
			child.Children.ForEach(childChild => { TraverseComponentTree(action, childChild, child); });
		}

		/// <summary>
		/// A non-empty systemName overrides the package's SourceSystemName.
		/// nxAttributeKeyToDetectDrawing takes effect only for NX packages, and a non-null
		/// outputDirectory roots the TargetRelativePath values. Lookups by Name and Type in the
		/// second pass throw KeyNotFoundException when a reference or instance names a pair that
		/// has no Component element in the package.
		/// </summary>
		public static McxDocument LoadMcx(XmlDocument inputDoc, string nxAttributeKeyToDetectDrawing, string outputDirectory, string systemName, bool isRegisterEnvelopeAsExternalReference = false) {
			var topComponentName = inputDoc.DocumentElement.GetAttribute("TopComponentName");
			var originalCadName = inputDoc.DocumentElement.GetAttribute("SourceSystemName");
			// The system name is derived from the package only when the caller passes none; the
			// raw attribute is still kept as OriginalCadName.
			if (string.IsNullOrEmpty(systemName)) {
				systemName = ConvertSourceSystemName(originalCadName);
			}
			var targetSystemName = inputDoc.DocumentElement.GetAttribute("TargetSystemName");
			string detectionKeyDrawingAttribute = "";
			// For any system other than NX the detection key stays empty, which turns off the
			// drawing-type restore in the third pass.
			if (SourceSystemName.IsNXSourceSystemName(systemName)) {
				detectionKeyDrawingAttribute = nxAttributeKeyToDetectDrawing;
			}

			// This is an absolute XPath, so the root element must be Package. All three passes
			// walk this same node list.
			var componentNodes = inputDoc.DocumentElement.SelectNodes(@"/Package/ComponentArray/Component");

			// For CATIA V5 only, user attribute names are rewritten before any Component is built.
			// Within a component that is not a part, a run of "$$name" attributes without a
			// backslash is collected. When a "$$no\key" attribute follows and no is a ComponentNo
			// in this package, each collected name is prefixed with that number. Example: "$$Mass"
			// followed by "$$12\Color", with a component numbered 12, turns "$$Mass" into
			// "$$12\Mass". Any attribute that does not start with "$$" discards the run.
			if (SourceSystemName.IsCatiaV5SourceSystemName(systemName)) {
				var componentNoSet = new HashSet<string>();
				foreach (XmlElement componentElem in componentNodes) {
					componentNoSet.Add(componentElem.GetAttribute("ComponentNo"));
				}
				foreach (XmlNode node in componentNodes) {
					var candidateUserAttributeNodes = new List<XmlNode>();
					var componentElem = (XmlElement)node;
					if (componentElem.GetAttribute("Type") == Component.ComponentType.ElPart.ToString())
						continue;
					// GetElementsByTagName matches descendants at any depth, so UserAttributes
					// inside Instance or Simulation children join the same runs.
					var componentElemUserAttributesElemList = componentElem.GetElementsByTagName("UserAttribute");
					for (var i = 0; i < componentElemUserAttributesElemList.Count; ++i) {
						GetUserAttributeInfo(componentElemUserAttributesElemList[i], out string tmpKey, out _);
						if (tmpKey.StartsWith("$$")) {
							var splitIdx = tmpKey.IndexOf('\\');
							if (splitIdx > 0) {
								if (candidateUserAttributeNodes.Any()) {
									var componentNo = tmpKey.Substring(2, splitIdx - 2);
									if (componentNoSet.Contains(componentNo)) {
										candidateUserAttributeNodes.ForEach(attrNode => {
											GetUserAttributeInfo(attrNode, out string attrKey, out _);
											attrKey = attrKey.Remove(0, 2);
											string newAttribKey = "$$" + componentNo + @"\" + attrKey;
											SetUserAttributeName(attrNode, newAttribKey);
										});
									}
									// The run is discarded whether or not the number matched, so a
									// run is applied to at most one numbered attribute.
									candidateUserAttributeNodes.Clear();
								}
							} else {
								candidateUserAttributeNodes.Add(componentElemUserAttributesElemList[i]);
							}
						} else {
							candidateUserAttributeNodes.Clear();
						}

					}
				}
			}

			// nameAndTypeToComponent is keyed by Name and Type; a later element with the same pair
			// replaces the earlier one.
			var nameAndTypeToComponent = new Dictionary<ComponentNameAndType, Component>();
			// srcCadFilePathToComponent keeps the last element for each path.
			// sourceCadFilePathToMultipleComponents keeps one element per path and ConfigurationA,
			// so the configuration variants of one file survive there.
			var srcCadFilePathToComponent = new Dictionary<string, Component>();
			var sourceCadFilePathToMultipleComponents = new Dictionary<string, List<Component>>();
			var epfName2Component = new Dictionary<string, Component>();
			// First pass: builds one Component per element, plus any simulation and results
			// components. Links between components wait for the second pass, because an element
			// may name a component declared later.
			foreach (XmlNode node in componentNodes) {
				var componentElem = (XmlElement)node;
				var compName = componentElem.GetAttribute("Name");
				var compConfA = componentElem.GetAttribute("ConfigurationA");
				var compConfB = componentElem.GetAttribute("ConfigurationB");
				var compDefaultConfName = componentElem.GetAttribute("DefaultConfigurationName");
				var compType = componentElem.GetAttribute("Type");
				var compSrcCadFilePath = componentElem.GetAttribute("SourceCADFileName");
				// When $ComponentExternalFileName is present and non-empty, the source path
				// becomes that value resolved against outputDirectory (the value itself without
				// one), replacing SourceCADFileName.
				var compPathNode = componentElem.SelectSingleNode(@"./UserAttributeArray/UserAttribute/Name[@value='$ComponentExternalFileName']");
				if (compPathNode != null) {
					GetUserAttributeInfo(compPathNode.ParentNode, out _, out string compPathValue);
					if (!string.IsNullOrEmpty(compPathValue)) {
						compSrcCadFilePath = Path.Combine(outputDirectory ?? "", compPathValue);
					}
				}
				var epfNameValue = componentElem.GetAttribute("EPFName");
				var compTranslationMode = componentElem.GetAttribute("TranslationMode");
				var component = new Component(compName, compType, systemName, compSrcCadFilePath, compConfA, compConfB, compDefaultConfName, compTranslationMode);
				// Without an output directory, TargetCadFilePath is left unset. A leading ".\" is
				// stripped before combining, so ".\sub\a.prt" and "sub\a.prt" give the same path;
				// Path.Combine returns a rooted value unchanged.
				if (outputDirectory != null) {
					var attrTargetRelativePath = componentElem.GetAttribute("TargetRelativePath");
					if (!string.IsNullOrEmpty(attrTargetRelativePath)) {
						if (attrTargetRelativePath.StartsWith(@".\")) {
							component.TargetCadFilePath = Path.Combine(outputDirectory, attrTargetRelativePath.Substring(2));
						} else {
							component.TargetCadFilePath = Path.Combine(outputDirectory, attrTargetRelativePath);
						}
					}
				}

				// Must run before the $PdmGenericPart check, because that check reads the user
				// attributes this call fills from the element.
				UpdateComponentAttribute(component, componentElem);


				if (component.UserAttributes.ContainsKey("$PdmGenericPart")) {
					component.SubType = Component.ComponentSubType.GenericPart;
				}

				// The Name/Type key uses the XML Name, which the later passes look up again. The
				// path key uses compSrcCadFilePath, which $ComponentExternalFileName may have
				// replaced.
				var nameAndTypeKey = new ComponentNameAndType(compName, compType);
				nameAndTypeToComponent[nameAndTypeKey] = component;
				srcCadFilePathToComponent[compSrcCadFilePath] = component;
				UpdateMultipleComponents(sourceCadFilePathToMultipleComponents, component);
				// An empty or absent EPFName is neither stored nor indexed; when an EPFName
				// repeats, the later component is kept.
				if (!string.IsNullOrEmpty(epfNameValue)) {
					component.EpfName = epfNameValue;
					epfName2Component[epfNameValue] = component;
				}

				// A Simulation child creates a simulation component only when it has both Name and
				// SourceCADFileName. The empty Simulation element that AddComponentToMcx writes
				// when refSimulation is set creates nothing here.
				var simuElem = (XmlElement)componentElem.SelectSingleNode("./Simulation");
				if (simuElem != null) {
					string compSimuName = simuElem.GetAttribute("Name");
					string compSimuSrcCadFilePath = simuElem.GetAttribute("SourceCADFileName");
					if (!string.IsNullOrEmpty(compSimuName) && !string.IsNullOrEmpty(compSimuSrcCadFilePath)) {
						// The simulation and results components go into the path maps but not into
						// nameAndTypeToComponent, so later Name/Type lookups never find them.
						var componentSimu = new Component(compSimuName, Component.ComponentType.ElSimulation.ToString(), systemName, compSimuSrcCadFilePath, "", "", "", compTranslationMode);
						UpdateComponentAttribute(componentSimu, simuElem);
						componentSimu.AddUserAttribute(SystemProperty.ComponentPartNumber, compSimuName, "ElString");
						srcCadFilePathToComponent[compSimuSrcCadFilePath] = componentSimu;
						UpdateMultipleComponents(sourceCadFilePathToMultipleComponents, componentSimu);
						// The simulation becomes a parent of the CAD component. Top selection
						// later uses this link to promote the simulation over its model.
						component.AddParent(componentSimu);

						string resultsName = simuElem.GetAttribute("ResultsName");
						string resultsSrcCadFilePath = simuElem.GetAttribute("ResultsSourceCADFileName");
						// A results component needs both attributes and is parented to the
						// simulation, not to the CAD component.
						if (!string.IsNullOrEmpty(resultsName) && !string.IsNullOrEmpty(resultsSrcCadFilePath)) {
							var componentResults = new Component(resultsName, Component.ComponentType.ElSimulationResults.ToString(), systemName, resultsSrcCadFilePath, "", "", "", compTranslationMode);
							componentResults.AddUserAttribute(SystemProperty.ComponentPartNumber, resultsName, "ElString");
							componentResults.AddParent(componentSimu);
							srcCadFilePathToComponent[resultsSrcCadFilePath] = componentResults;
							UpdateMultipleComponents(sourceCadFilePathToMultipleComponents, componentResults);
						}
					}
				}

				// For Solid Edge assemblies, a .cfg file that sits beside the source file on disk
				// at load time is attached as a related file; for example, a.asm pairs with a.cfg.
				if (SourceSystemName.IsSolidEdgeSourceSystemName(systemName) && component.Type == Component.ComponentType.ElAssembly) {
					var configFilePath = Path.ChangeExtension(component.SourceCadFilePath, ".cfg");
					if (File.Exists(configFilePath)) {
						component.RelatedFiles[configFilePath] = Component.RelatedFileType.AssemblyConfiguration;
					}
				}
			}

			// Second pass: links references and instances between the components built above. A
			// same-file merge can redirect a Name/Type key to another component, so elements
			// processed later in this pass see the redirected component.
			foreach (XmlNode node in componentNodes) {
				var componentElem = (XmlElement)node;
				var name = componentElem.GetAttribute("Name");
				var type = componentElem.GetAttribute("Type");

				var key = new ComponentNameAndType(name, type);
				// nameAndTypeToComponent holds every Name/Type pair from the first pass, so this lookup
				// only fails if the first pass skipped an element.
				var relatedComp = nameAndTypeToComponent[key];

				var refCompNodes = componentElem.SelectNodes(@"./ReferenceComponents/Component");
				foreach (XmlNode refNode in refCompNodes) {
					var refCompElem = (XmlElement)refNode;
					var refName = refCompElem.GetAttribute("Name");
					var refType = refCompElem.GetAttribute("Type");

					var refKey = new ComponentNameAndType(refName, refType);
					// Throws KeyNotFoundException if the reference names a Name/Type pair that has
					// no Component element in the package.
					var refComp = nameAndTypeToComponent[refKey];

					// When a reference names a component with the same source file, the two
					// entries describe one file; relatedComp takes over the path, the
					// nameAndTypeToComponent slot and the referenced component's children, and keeps
					// the other type as SecondaryType.
					if (string.Equals(refComp.SourceCadFilePath, relatedComp.SourceCadFilePath, StringComparison.OrdinalIgnoreCase)) {
						// replace collected component with refer component
						srcCadFilePathToComponent[refComp.SourceCadFilePath] = relatedComp;
						relatedComp.SetSourceCadFilePath(refComp.SourceCadFilePath);
						UpdateMultipleComponents(sourceCadFilePathToMultipleComponents, relatedComp);

						nameAndTypeToComponent[refKey] = relatedComp;
						refComp.Children.ForEach(child => relatedComp.AddReference(child));
						relatedComp.SecondaryType = refComp.Type;
					} else {
						// When a drawing references an assembly, or a component whose Type equals
						// default(ComponentType), the link is recorded on the referenced component
						// through AddReference rather than as an external reference of the
						// drawing.
						if (relatedComp.Type == Component.ComponentType.ElDrawing && (refComp.Type == Component.ComponentType.ElAssembly || refComp.Type == default(Component.ComponentType))) {
							refComp.AddReference(relatedComp);
							continue;
						}

						// For AutoCAD, a referenced drawing becomes a child of the referencing
						// component; every other case becomes an external reference of
						// relatedComp.
						if (SourceSystemName.IsAutoCadSourceSystemName(systemName) && refComp.Type == Component.ComponentType.ElDrawing) {
							refComp.AddParent(relatedComp);
						} else {
							relatedComp.AddExternalReference(refComp);
						}
					}
				}

				// Instance elements are found at any depth, so the InstanceArray wrapper that
				// AddComponentToMcx writes is not itself checked.
				foreach (XmlNode instanceNode in componentElem.GetElementsByTagName("Instance")) {
					var instanceElem = (XmlElement)instanceNode;
					var refStr = instanceElem.GetAttribute("Ref");
					var len = refStr.Length;
					// Ref is a component name followed by a four-character suffix such as ":_A_"
					// or ":_P_", the form AddComponentToMcx writes. Example: "Bracket:_P_" has
					// length 11, so the name is its first 7 characters, and the 'P' at index 9
					// selects the part type. A Ref shorter than four characters throws.
					var childName = refStr.Substring(0, len - 4);
					string childType;
					// Any letter other than A or P maps to Unknown, and the lookup below then
					// needs a component of that type to exist.
					switch (refStr[len - 2]) {
						case 'A': childType = Component.ComponentType.ElAssembly.ToString(); break;
						case 'P': childType = Component.ComponentType.ElPart.ToString(); break;
						default: childType = Component.ComponentType.Unknown.ToString(); break;
					}
					var childKey = new ComponentNameAndType(childName, childType);
					// Every instance child must already be in nameAndTypeToComponent from the first
					// pass; a dangling Ref throws KeyNotFoundException rather than being skipped.
					var childComp = nameAndTypeToComponent[childKey];
					// An instance of the component itself is skipped, so no instance and no
					// self-parent link are created.
					if (relatedComp == childComp) {
						continue;
					}
					// An instance pointing at a component with the same source file as its owner
					// is treated as the same CAD file: the child's instances and children are
					// moved onto relatedComp and the child is dropped from nameAndTypeToComponent under
					// its key.
					if (string.Equals(childComp.SourceCadFilePath, relatedComp.SourceCadFilePath, StringComparison.OrdinalIgnoreCase)) {
						srcCadFilePathToComponent[relatedComp.SourceCadFilePath] = relatedComp;
						UpdateMultipleComponents(sourceCadFilePathToMultipleComponents, relatedComp);

						nameAndTypeToComponent[childKey] = relatedComp;
						childComp.Instances.ForEach(subInst => {
							var newInst = new Instance(subInst.Name, subInst.TransformationMatrix, relatedComp, subInst.Child);
							newInst.UserAttributes = subInst.UserAttributes;
							relatedComp.AddInstance(newInst);
						});
						childComp.Instances.Clear();
						// The loop runs over a copy, so changes these calls make to
						// childComp.Children do not disturb it.
						new List<Component>(childComp.Children).ForEach(child => {
							child.RemoveParent(childComp);
							child.AddParent(relatedComp);
						});
					} else {
						string transForm = null;
						// When there are several XForm children, the last one's Elements wins.
						foreach (XmlNode xformNode in instanceElem.SelectNodes("./XForm")) {
							transForm = ((XmlElement)xformNode).GetAttribute("Elements");
						}
						if (string.IsNullOrEmpty(transForm))
							transForm = XFormDefaultValue;
						var inst = new Instance(instanceElem.GetAttribute("UserName"), transForm, relatedComp, childComp);

						bool isEnvelopeInstance = false;
						// An instance user attribute is copied only when Name has a value
						// attribute and Value has both Type and value; incomplete entries are
						// skipped. An envelope is marked only by $PdmEnvelopeInstance with the
						// exact value "1".
						foreach (XmlNode userAttrNode in instanceElem.SelectNodes("./UserAttributeArray/UserAttribute")) {
							var nameElem = userAttrNode.SelectSingleNode("Name");
							if (nameElem != null && nameElem.Attributes["value"] != null) {
								var valueElem = userAttrNode.SelectSingleNode("Value");
								if (valueElem != null && valueElem.Attributes["Type"] != null && valueElem.Attributes["value"] != null) {
									var nameValue = nameElem.Attributes["value"].Value;
									var attrValue = valueElem.Attributes["value"].Value;
									var attrType = valueElem.Attributes["Type"].Value;
									inst.AddUserAttribute(nameValue, attrValue, attrType);
									if (nameValue == "$PdmEnvelopeInstance" && attrValue == "1") {
										isEnvelopeInstance = true;
									}
								}
							}
						}
						// With the flag set, an envelope child becomes an external reference only:
						// no Instance and no parent link are created, and the attributes gathered
						// on inst are dropped along with it.
						if (isEnvelopeInstance && isRegisterEnvelopeAsExternalReference) {
							relatedComp.AddExternalReference(childComp);
						} else {
							relatedComp.AddInstance(inst);
							childComp.AddParent(relatedComp);
						}
					}
				}
			}

			// These sets are filled from the attributes of every element, including elements whose
			// component the lookup later in this pass cannot find.
			var fileIncompletelyLoaded = new SortedDictionary<string, string>();
			var drawingIncompletelyLoaded = new SortedDictionary<string, string>();
			var componentIncompletelyLoaded = new SortedDictionary<string, string>();
			var instanceIncompletelyLoaded = new SortedDictionary<string, string>();

			// Third pass: applies metadata driven by user attributes. It reads every descendant
			// UserAttribute twice: first for the incompletely-loaded sets, then for external
			// references, design tables, suppression, materials and FEM links.
			foreach (XmlNode node in componentNodes) {
				var componentElem = (XmlElement)node;
				var name = componentElem.GetAttribute("Name");
				var userName = componentElem.GetAttribute("UserName");
				var type = componentElem.GetAttribute("Type");
				var userAttrNodes = componentElem.GetElementsByTagName("UserAttribute");

				for (var i = 0; i < userAttrNodes.Count; ++i) {
					GetUserAttributeInfo(userAttrNodes[i], out string attrKey, out string attrValue);
					if (attrKey == "$PdmFileIncompletelyLoaded") {
						fileIncompletelyLoaded[attrValue] = "";
					} else if (attrKey == "$PdmDftViewIncompletelyLoaded") {
						// Drawing entries are keyed by the component's UserName attribute, not by
						// the attribute value as in the other three sets.
						drawingIncompletelyLoaded[userName] = "";
					} else if (attrKey == "$PdmComponentIncompletelyLoaded") {
						componentIncompletelyLoaded[attrValue] = "";
					} else if (attrKey == "$PdmInstanceIncompletelyLoaded") {
						instanceIncompletelyLoaded[attrValue] = "";
					}
				}

				var nameAndTypeKey = new ComponentNameAndType(name, type);
				// The Name/Type key may now point at a component that absorbed this element
				// earlier, in which case this element's metadata is applied to that component.
				if (!nameAndTypeToComponent.TryGetValue(nameAndTypeKey, out Component relatedComp)) continue;

				var foundDetectionKeyDrawingAttribute = false;

				// These lists run in parallel: the n-th $ExternalReference pairs with the n-th
				// status, default configuration name and configuration-name list, in document
				// order.
				var externalReferences = new List<string>();
				var externalReferenceStatuses = new List<long>();
				List<string> externalReferenceDefaultConfigurationNames = new List<string>(), externalReferenceConfigurationNames = new List<string>();
				var suppressedComponents = new List<string>();
				var suppressedPreviousComponents = new List<string>();
				var suppressedConfigurationNames = new List<string>();

				for (int i = 0; i < userAttrNodes.Count; ++i) {
					GetUserAttributeInfo(userAttrNodes[i], out string attrKey, out string attrValue);
					switch (attrKey) {
						case "$ExternalReference":
						case "$PdmExternalReference": {
								externalReferences.Add(attrValue);
								break;
							}
						case "$ExternalReferenceStatus":
						case "$PdmExternalReferenceStatus": {
								var status = -1L;
								// A status that does not parse as a long is stored as -1, which
								// the handling below treats as out of context.
								if (long.TryParse(attrValue, out status)) {
									externalReferenceStatuses.Add(status);
								} else {
									externalReferenceStatuses.Add(-1);
								}
								break;
							}
						case "$ExternalReferenceDefaultConfigName": {
								externalReferenceDefaultConfigurationNames.Add(attrValue);
								break;
							}
						case "$ExternalReferenceAllConfigNames": {
								externalReferenceConfigurationNames.Add(attrValue);
								break;
							}
						// A design table is accepted only when the very next UserAttribute is
						// $PdmDesignTablePathName with a non-empty value whose first
						// backslash-separated segment equals the component's part number; for
						// example, "P100\Sheet" matches part number "P100". The $PdmDesignTable
						// value itself becomes the related file, and components that are neither
						// parts nor assemblies ignore it.
						case "$PdmDesignTable": {
								if (i + 1 < userAttrNodes.Count) {
									GetUserAttributeInfo(userAttrNodes[i + 1], out string tempAttrKey, out string tempAttrValue);
									if (tempAttrKey == "$PdmDesignTablePathName" && !string.IsNullOrEmpty(tempAttrValue)) {
										string partNumberInPdmDesignTablePathName = tempAttrValue.Split('\\').ElementAt(0);
										if (relatedComp.UserAttributes.TryGetValue(SystemProperty.ComponentPartNumber, out Component.ComponentAttribute attr) && partNumberInPdmDesignTablePathName == attr.Value) {
											switch (relatedComp.Type) {
												case Component.ComponentType.ElPart: relatedComp.RelatedFiles[attrValue] = Component.RelatedFileType.PartDesignTable; break;
												case Component.ComponentType.ElAssembly: relatedComp.RelatedFiles[attrValue] = Component.RelatedFileType.AssemblyDesignTable; break;
											}
										}
									}
								}
								break;
							}
						case "$PdmSuppressedComponent": {
								suppressedComponents.Add(attrValue);
								break;
							}
						case "$PdmSuppressedPreviousComponent": {
								suppressedPreviousComponents.Add(attrValue);
								break;
							}
						case "$PdmSuppressedConfigName": {
								suppressedConfigurationNames.Add(attrValue);
								break;
							}
						case "$PdmMaterialName": {
								// A material name equal to a loaded source path is not added.
								if (!srcCadFilePathToComponent.Keys.Contains(attrValue)) {
									relatedComp.Materials.Add(attrValue);
								}
								break;
							}
						case "$PdmFemMasterCadPart": {
								// An empty value for $PdmFemMasterCadPart, like the
								// $PdmFemIdealizedPart case below, reports the component by name
								// in componentIncompletelyLoaded through a format resource.
								if (string.IsNullOrEmpty(attrValue)) {
									componentIncompletelyLoaded[string.Format(Properties.Resources.FemMasterCadPart, name)] = "";
								}
								break;
							}
						case "$PdmFemIdealizedPart": {
								if (string.IsNullOrEmpty(attrValue)) {
									componentIncompletelyLoaded[string.Format(Properties.Resources.FemIdealizedPart, name)] = "";
								} else {
									relatedComp.RelatedFiles.Add(attrValue, Component.RelatedFileType.SimulationModel);
								}
								break;
							}
						default: {
								// A key not handled above is compared, ignoring case, with the NX
								// drawing-detection key.
								if (string.Equals(attrKey, detectionKeyDrawingAttribute, StringComparison.OrdinalIgnoreCase)) {
									foundDetectionKeyDrawingAttribute = true;
								}
								break;
							}
					}
				}

				// An NX component typed as a drawing that lacks the detection attribute has Type
				// and SecondaryType swapped, so ElDrawing moves to SecondaryType.
				if (!string.IsNullOrEmpty(detectionKeyDrawingAttribute) && !foundDetectionKeyDrawingAttribute && relatedComp.Type == Component.ComponentType.ElDrawing) {
					// restore original drawing type
					relatedComp.Type = relatedComp.SecondaryType;
					relatedComp.SecondaryType = Component.ComponentType.ElDrawing;
				}

				// All external reference handling, including the suppressed-children loop below,
				// runs only when the reference and status counts agree.
				if (externalReferences.Count() == externalReferenceStatuses.Count()) {
					// isMaster holds when every reference has a default configuration name; the
					// n-th $ExternalReferenceAllConfigNames is then read as well, so that list
					// must be at least as long.
					var isMaster = externalReferences.Count() == externalReferenceDefaultConfigurationNames.Count();
					for (int i = 0; i < externalReferences.Count(); i++) {
						// Status -1 marks the reference out of context, 1 broken and 2 unloaded;
						// any other value goes on to registration.
						if (externalReferenceStatuses[i] == -1) {
							relatedComp.SetExternalReferenceStatus(externalReferences[i], Component.ExternalReferenceStatus.OutOfContext);
							continue;
						}
						if (externalReferenceStatuses[i] == 1) {
							relatedComp.SetExternalReferenceStatus(externalReferences[i], Component.ExternalReferenceStatus.Broken);
							continue;
						}
						if (externalReferenceStatuses[i] == 2) {
							relatedComp.SetExternalReferenceStatus(externalReferences[i], Component.ExternalReferenceStatus.UnLoaded);
							continue;
						}

						var defaultConfigurationName = "";
						var configNames = new List<string>();
						if (isMaster) {
							defaultConfigurationName = externalReferenceDefaultConfigurationNames[i];
							// Configuration names are separated by '/', so "Default/Long" gives
							// ["Default", "Long"].
							configNames = externalReferenceConfigurationNames[i].Split('/').ToList();
						} else {
							// assembling document external reference doesn't have configuration informatino.
							configNames.Add("");
						}

						// A referenced file is loaded on demand when its path is unknown, or, for
						// a master, when fewer variants exist than configuration names. An unknown
						// path that is also absent from disk is skipped entirely.
						var isMissingCad = !sourceCadFilePathToMultipleComponents.TryGetValue(externalReferences[i], out List<Component> comps);
						if (isMissingCad || (isMaster && comps.Count < configNames.Count)) {
							// Load missing CAD to register to set of multiple components.
							if (isMissingCad && !File.Exists(externalReferences[i])) {
								continue;
							}
							foreach (string configName in configNames) {
								if (comps == null || !comps.Exists(comp => comp.ConfigurationA == configName)) {
									// The type comes from the extension alone: ".sldasm", compared
									// in lower case, gives an assembly and anything else a part.
									// One component is created for each configuration name not yet
									// present.
									Component.ComponentType compType = (Path.GetExtension(externalReferences[i]).ToLower() == ".sldasm") ? Component.ComponentType.ElAssembly : Component.ComponentType.ElPart;
									string fileName = Path.GetFileNameWithoutExtension(externalReferences[i]);
									Component comp = new Component(fileName, compType, relatedComp.SourceSystemName, externalReferences[i], configName, "", defaultConfigurationName);
									if (isMissingCad) {
										// Components created here are keyed as parts in
										// nameAndTypeToComponent even when compType is an assembly.
										var partKey = new ComponentNameAndType(fileName, Component.ComponentType.ElPart.ToString());
										nameAndTypeToComponent[partKey] = comp;
										srcCadFilePathToComponent[externalReferences[i]] = comp;
									}
									UpdateMultipleComponents(sourceCadFilePathToMultipleComponents, comp);
								}
							}
						}

						// Only paths present in srcCadFilePathToComponent are linked.
						if (!srcCadFilePathToComponent.ContainsKey(externalReferences[i])) continue;
						if (isMaster) {
							// A master reference links the variant whose ConfigurationA equals the
							// default configuration name; First throws InvalidOperationException
							// when no variant matches.
							relatedComp.AddExternalReference(sourceCadFilePathToMultipleComponents[externalReferences[i]].First(comp => comp.ConfigurationA == defaultConfigurationName));
						} else {
							relatedComp.AddExternalReference(srcCadFilePathToComponent[externalReferences[i]]);
						}
					}

					// The suppression lists run in parallel too. A misaligned previous-component
					// or configuration list is ignored and its entries become empty strings, and
					// isSuppressCount is passed on to SuppressedComponent.
					var isSuppressCount = suppressedComponents.Count == suppressedPreviousComponents.Count;
					var isSuppressConfigurationNameCount = suppressedComponents.Count == suppressedConfigurationNames.Count;
					for (int i = 0; i < suppressedComponents.Count; ++i) {
						var suppressedComponentFilePath = suppressedComponents[i];
						var suppressedConfigurationName = "";
						if (isSuppressConfigurationNameCount) {
							suppressedConfigurationName = suppressedConfigurationNames[i];
						}
						Component suppressedChild = null;
						if (string.IsNullOrEmpty(suppressedConfigurationName)) {
							srcCadFilePathToComponent.TryGetValue(suppressedComponentFilePath, out suppressedChild);
						} else {
							if (sourceCadFilePathToMultipleComponents.TryGetValue(suppressedComponentFilePath, out List<Component> suppressedChildren)) {
								suppressedChild = suppressedChildren.FirstOrDefault(comp => comp.ConfigurationA == suppressedConfigurationName);
							}
						}
						// A suppressed entry is recorded only when it does not resolve to a
						// current child of this component; a child that still has relatedComp as a
						// parent is skipped.
						if (suppressedChild == null || !suppressedChild.Parents.Contains(relatedComp)) {
							var newSuppressedPreviousComponent = "";
							if (isSuppressCount) {
								newSuppressedPreviousComponent = suppressedPreviousComponents[i];
							}
							var suppressedComponent = new Component.SuppressedComponent(suppressedComponentFilePath, newSuppressedPreviousComponent, isSuppressCount, suppressedConfigurationName);
							relatedComp.SuppressedChildren.Add(suppressedComponent);
						}
					}
				}
			}

			// find top component
			var topFilePath = "";
			// Candidates are matched on ComponentName against the package's TopComponentName
			// attribute.
			var candidateTopComponents = srcCadFilePathToComponent.Values.Where(component => component.ComponentName == topComponentName).ToList();
			// A single "__DummyTopAssembly__" with an empty path is a placeholder and is dropped
			// from both path maps. Its children become the candidates, narrowed to those whose
			// $PdmTopComponentFlag is "1" when any carry it. Each candidate is detached from the
			// placeholder and registered again under its own path.
			if (candidateTopComponents.Count() == 1 && string.IsNullOrEmpty(candidateTopComponents.First().SourceCadFilePath) && candidateTopComponents.First().ComponentName == "__DummyTopAssembly__") {
				srcCadFilePathToComponent.Remove("");
				sourceCadFilePathToMultipleComponents.Remove("");
				var dummyTopAssembly = candidateTopComponents.First();
				candidateTopComponents = dummyTopAssembly.Children.ToList();

				if (candidateTopComponents.Any(component => component.UserAttributes.TryGetValue("$PdmTopComponentFlag", out Component.ComponentAttribute attr) && attr.Value == "1")) {
					candidateTopComponents = candidateTopComponents.FindAll(component => component.UserAttributes.TryGetValue("$PdmTopComponentFlag", out Component.ComponentAttribute attr) && attr.Value == "1");
				}

				foreach (var child in candidateTopComponents) {
					child.RemoveParent(dummyTopAssembly);
					srcCadFilePathToComponent[child.SourceCadFilePath] = child;
				}
			}
			// Preference order is a drawing, then an assembly, then the first candidate; with no
			// candidates, the top path stays empty.
			var topComponent = candidateTopComponents.FirstOrDefault(component => component.Type == Component.ComponentType.ElDrawing);
			if (topComponent == null) {
				topComponent = candidateTopComponents.FirstOrDefault(component => component.Type == Component.ComponentType.ElAssembly);
				if (topComponent == null)
					topComponent = candidateTopComponents.FirstOrDefault();
			}

			if (topComponent != null) {
				// If the chosen top has a simulation parent, the simulation becomes the top, so
				// simulations created in the first pass head the tree.
				var sim = topComponent.Parents.FirstOrDefault(component => component.Type == Component.ComponentType.ElSimulation);
				if (sim != null) {
					topComponent = sim;
				}
				topFilePath = topComponent.SourceCadFilePath;
			}

			// Runs after top selection, so a top chosen from a .sim or .fem file keeps its place
			// while its Type becomes ElSimulation.
			UpdateComponentType(srcCadFilePathToComponent);

			var doc = new McxDocument {
				TopComponentFilePath = topFilePath,
				OriginalCadName = originalCadName,
				TargetSystemName = targetSystemName,
				SourceCadFilePathToComponent = srcCadFilePathToComponent,
				SourceCadFilePathToMultipleComponents = sourceCadFilePathToMultipleComponents,
				EPFNameToComponent = epfName2Component,
				FileIncompletelyLoaded = fileIncompletelyLoaded,
				DrawingIncompletelyLoaded = drawingIncompletelyLoaded,
				ComponentIncompletelyLoaded = componentIncompletelyLoaded,
				InstanceIncompletelyLoaded = instanceIncompletelyLoaded,
				OutputDirectory = outputDirectory,
			};
			// For SolidWorks, unless the ELY_UCP_REGISTER_SW_VIRTUAL_PARTS environment variable is
			// "1", components outside the top file's directory whose path matches the pattern
			// below, ignoring case, are removed with RemoveComponent. The directory test is a
			// plain StartsWith on the string.
			if (SourceSystemName.IsSolidWorksSourceSystemName(systemName) && !string.IsNullOrEmpty(topFilePath) && Environment.GetEnvironmentVariable("ELY_UCP_REGISTER_SW_VIRTUAL_PARTS") != "1") {
				var topFileDir = Path.GetDirectoryName(topFilePath);
				// ToList takes a snapshot of the keys, because RemoveComponent deletes entries
				// from the dictionary being filtered.
				foreach (var filePath in srcCadFilePathToComponent.Keys.Where(filePath => !filePath.StartsWith(topFileDir) && Regex.IsMatch(filePath, @"\\swx.*\\VC~~\\", RegexOptions.IgnoreCase)).ToList()) {
					doc.RemoveComponent(filePath);
				}
			}

			return doc;
		}

		/// <summary>
		/// Writes the minimal layout LoadMcx reads: a Package root with SourceSystemName, an
		/// optional TopComponentName and an empty ComponentArray. No TargetSystemName is written,
		/// so a package loaded from this skeleton is a builder.
		/// </summary>
		public static XmlDocument CreateMcxSkeleton(string sourceSystemName, string topComponentName) {
			var doc = new XmlDocument();
			XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
			XmlElement package = doc.CreateElement("Package");
			package.SetAttribute("SourceSystemName", sourceSystemName);
			if (!string.IsNullOrEmpty(topComponentName)) {
				package.SetAttribute("TopComponentName", topComponentName);
			}
			doc.AppendChild(xmldecl);
			doc.AppendChild(package);
			XmlElement componentArray = doc.CreateElement("ComponentArray");
			package.AppendChild(componentArray);
			return doc;
		}

		/// <summary>
		/// Appends one Component element and returns true; simulation types return false and are
		/// written through AddSimulationToMcx instead. children and instances run in parallel by
		/// index: each child gets one Instance per entry in its list, or one bare Instance when
		/// instances is null or its list is empty. Each references entry is a [type, name] pair.
		/// </summary>
		public static bool AddComponentToMcx(string systemName, XmlDocument document, Component.ComponentType componentType, string filePath, bool? modified, Dictionary<string, string> properties, List<KeyValuePair<string, bool>> children, List<List<Instance>> instances, List<List<string>> references, bool refSimulation, Dictionary<string, string> additionalUserAttributes) {
			if (componentType == Component.ComponentType.ElSimulation || componentType == Component.ComponentType.ElSimulationResults) {
				return false;
			}
			XmlElement componentArray = (XmlElement)document.DocumentElement.SelectSingleNode("/Package/ComponentArray");
			// The name used for Name, UserFileName and Ref targets comes from the path after
			// GetProeFilePathWithoutRevision.
			filePath = Component.GetProeFilePathWithoutRevision(filePath);
			var name = Path.GetFileNameWithoutExtension(filePath);
			XmlElement component = document.CreateElement("Component");
			component.SetAttribute("Type", componentType.ToString());
			component.SetAttribute("Name", name);
			component.SetAttribute("UserFileName", name);
			component.SetAttribute("SourceCADFileName", filePath);
			// A null modified writes an empty string, which bool.TryParse in
			// UpdateComponentAttribute rejects, so Modified is left unchanged on load; true and
			// false write "True" and "False".
			component.SetAttribute("Modified", modified.ToString());

			componentArray.AppendChild(component);
			// AppendUserAttribute also copies mapped properties onto this element as XML
			// attributes, which UpdateComponentAttribute reads back.
			AppendUserAttribute(systemName, document, component, properties, additionalUserAttributes);

			if (children != null) {
				XmlElement instanceArray = document.CreateElement("InstanceArray");
				component.AppendChild(instanceArray);
				var count = 0;
				children.ForEach(child => {
					var instanceRelations = instances?[count];
					if (instanceRelations != null && instanceRelations.Any()) {
						instanceRelations.ForEach(instanceRelation => {
							XmlElement instance = document.CreateElement("Instance");
							// The suffix encodes the child's kind for LoadMcx: ":_A_" when
							// child.Value is true, ":_P_" otherwise.
							var refSuffix = child.Value ? ":_A_" : ":_P_";
							instance.SetAttribute("Ref", child.Key + refSuffix);
							instance.SetAttribute("UserName", instanceRelation.Name);
							XmlElement xform = document.CreateElement("XForm");
							xform.SetAttribute("Elements", instanceRelation.TransformationMatrix);
							instance.AppendChild(xform);
							instanceArray.AppendChild(instance);
						});
					} else {
						XmlElement instance = document.CreateElement("Instance");
						var refSuffix = child.Value ? ":_A_" : ":_P_";
						instance.SetAttribute("Ref", child.Key + refSuffix);
						instanceArray.AppendChild(instance);
					}
					count++;
				});
			}

			if (references != null) {
				XmlElement referenceComponents = document.CreateElement("ReferenceComponents");
				component.AppendChild(referenceComponents);
				references.ForEach(reference => {
					XmlElement referenceComponent = document.CreateElement("Component");
					referenceComponent.SetAttribute("Type", reference[0]);
					referenceComponent.SetAttribute("Name", reference[1]);
					referenceComponents.AppendChild(referenceComponent);
				});
			}

			// Writes only an empty placeholder; LoadMcx ignores it until AddSimulationToMcx fills
			// in Name and SourceCADFileName.
			if (refSimulation) {
				XmlElement simulation = document.CreateElement("Simulation");
				component.AppendChild(simulation);
			}
			return true;
		}

		/// <summary>
		/// Fills the first Simulation element in document order, under whichever component holds
		/// it, and returns false when none exists. The properties become user attributes of that
		/// element, which LoadMcx reads for the simulation component.
		/// </summary>
		public static bool AddSimulationToMcx(string systemName, XmlDocument document, string filePath, bool? modified, Dictionary<string, string> properties) {
			var simulationElem = (XmlElement)document.DocumentElement.SelectSingleNode("/Package/ComponentArray/Component/Simulation");
			if (simulationElem == null) {
				return false;
			}
			filePath = Component.GetProeFilePathWithoutRevision(filePath);
			simulationElem.SetAttribute("Name", Path.GetFileNameWithoutExtension(filePath));
			simulationElem.SetAttribute("SourceCADFileName", filePath);
			simulationElem.SetAttribute("Modified", modified.ToString());
			AppendUserAttribute(systemName, document, simulationElem, properties, null);
			return true;
		}

		/// <summary>
		/// Detaches every configuration variant at the path from its references, parents and
		/// children, then drops the path from both maps. The path must be a key of
		/// SourceCadFilePathToMultipleComponents, or the indexer throws. Each loop iterates over a
		/// ToList copy, so the remove calls can change the underlying collections while it runs.
		/// </summary>
		private void RemoveComponent(string sourceCadFilePath) {
			foreach (var component in SourceCadFilePathToMultipleComponents[sourceCadFilePath]) {
				foreach (var refComp in component.References.ToList()) {
					component.RemoveReference(refComp);
				}
				foreach (var parentComp in component.Parents.ToList()) {
					component.RemoveParent(parentComp);
				}
				foreach (var childComp in component.Children.ToList()) {
					childComp.RemoveParent(component);
				}
			}
			SourceCadFilePathToComponent.Remove(sourceCadFilePath);
			SourceCadFilePathToMultipleComponents.Remove(sourceCadFilePath);
		}

		/// <summary>
		/// Finds this document's counterpart of a component by source path. With configurations
		/// enabled it also requires the same ConfigurationA and may return null even when the path
		/// exists; otherwise it returns the path's primary component. A null hint gives null.
		/// </summary>
		private Component FindSameComponent(Component hintComponent, bool isConfigurationEnabled) {
			if (hintComponent != null && SourceCadFilePathToComponent.ContainsKey(hintComponent.SourceCadFilePath)) {
				if (isConfigurationEnabled) {
					return SourceCadFilePathToMultipleComponents[hintComponent.SourceCadFilePath].FirstOrDefault(comp => comp.ConfigurationA == hintComponent.ConfigurationA);
				} else {
					return SourceCadFilePathToComponent[hintComponent.SourceCadFilePath];
				}
			}
			return null;
		}

		/// <summary>
		/// For each path with more than one variant, the primary component absorbs the others.
		/// Their instances are appended, and their children and parents are repointed to it. Their
		/// references move across unless the master already has one with the same source path, in
		/// which case they are dropped. Absorbed variants leave the per-configuration list.
		/// </summary>
		public void MergeToMasterComponent() {
			foreach (var key in SourceCadFilePathToMultipleComponents.Where(keyValue => keyValue.Value.Count > 1).Select(keyValue => keyValue.Key).ToList()) {
				var masterComponent = SourceCadFilePathToComponent[key];
				foreach (var childComponent in SourceCadFilePathToMultipleComponents[key].ToList()) {
					if (childComponent == masterComponent) {
						continue;
					}
					masterComponent.Instances.AddRange(childComponent.Instances);
					foreach (var child in childComponent.Children.ToList()) {
						child.ReplaceParent(childComponent, masterComponent);
					}
					foreach (var par in childComponent.Parents.ToList()) {
						par.ReplaceChild(childComponent, masterComponent);
					}
					foreach (var srcReference in childComponent.References.ToList()) {
						if (!masterComponent.References.Exists(reference => reference.SourceCadFilePath == srcReference.SourceCadFilePath)) {
							srcReference.ReplaceReference(childComponent, masterComponent);
						} else {
							srcReference.RemoveReference(childComponent);
						}
					}
					SourceCadFilePathToMultipleComponents[key].Remove(childComponent);
				}
			};
		}

		/// <summary>
		/// Folds another document into this one and consumes it: matched incoming components are
		/// removed from document's per-configuration map, and whatever remains there is appended
		/// here at the end. A document whose top is a drawing is ignored unless
		/// fixedDrawingChildComponents is given and the drawing references at least one of those
		/// paths.
		/// </summary>
		public void Merge(McxDocument document, bool isConfigurationEnabled, List<Component> fixedDrawingChildComponents = null) {
			if (document.TopComponent.Type == Component.ComponentType.ElDrawing) {
				if (fixedDrawingChildComponents == null) {
					return;
				} else {
					if (document.TopComponent.References.All(srcChild => fixedDrawingChildComponents.All(fixedChild => fixedChild.SourceCadFilePath != srcChild.SourceCadFilePath))) {
						return;
					}
				}
			}
			foreach (var filePath in document.SourceCadFilePathToMultipleComponents.Keys.ToList()) {
				// Iterates over a copy, because matched components are removed from this list
				// during the loop.
				foreach (Component incomingComponent in document.SourceCadFilePathToMultipleComponents[filePath].ToList()) {
					var sameComponent = FindSameComponent(incomingComponent, isConfigurationEnabled);
					// The existing component wins unless it has no user attributes while the
					// incoming one has some; for example, an existing component with none loses to
					// an incoming one with three.
					if (sameComponent != null && !(!sameComponent.UserAttributes.Any() && incomingComponent.UserAttributes.Any())) {
						foreach (Component parent in incomingComponent.Parents.ToList()) {
							if (FindSameComponent(parent, isConfigurationEnabled) == null) {
								parent.ReplaceChild(incomingComponent, sameComponent);
							}
						}
						foreach (Component reference in incomingComponent.References.ToList()) {
							if (FindSameComponent(reference, isConfigurationEnabled) == null) {
								reference.ReplaceReference(incomingComponent, sameComponent);
							}
						}
						document.SourceCadFilePathToMultipleComponents[filePath].Remove(incomingComponent);
						if (!document.SourceCadFilePathToMultipleComponents[filePath].Any()) {
							document.SourceCadFilePathToMultipleComponents.Remove(filePath);
						}
					} else {
						// The incoming component takes the existing one's slot in both maps, and
						// every external reference in this document that pointed at the old
						// component is redirected to it.
						if (sameComponent != null) {
							SourceCadFilePathToMultipleComponents[filePath].Remove(sameComponent);
							SourceCadFilePathToMultipleComponents[filePath].Add(incomingComponent);
							if (SourceCadFilePathToComponent[filePath] == sameComponent) {
								SourceCadFilePathToComponent[filePath] = incomingComponent;
							}
							document.SourceCadFilePathToMultipleComponents[filePath].Remove(incomingComponent);
							if (!document.SourceCadFilePathToMultipleComponents[filePath].Any()) {
								document.SourceCadFilePathToMultipleComponents.Remove(filePath);
							}
							foreach (Component loadedComponent in SourceCadFilePathToMultipleComponents.SelectMany(keyValue => keyValue.Value)) {
								foreach (Component exRef in loadedComponent.ExternalReferences.FindAll(exRef => exRef == sameComponent)) {
									loadedComponent.ReplaceExternalReference(exRef, incomingComponent);
								}
							}
						}
						// The four lists are copied before the Replace calls below. Each neighbour
						// is then swapped for this document's counterpart as found by
						// FindSameComponent.
						var childComponents = incomingComponent.Children.ToList();
						var externalReferenceComponents = incomingComponent.ExternalReferences.ToList();
						var parentComponents = incomingComponent.Parents.ToList();
						var referenceComponents = incomingComponent.References.ToList();

						foreach (Component childComponent in childComponents) {
							var sameChild = FindSameComponent(childComponent, isConfigurationEnabled);
							incomingComponent.ReplaceChild(childComponent, sameChild);
						}
						foreach (Component externalReferenceComponent in externalReferenceComponents) {
							var sameExternalReference = FindSameComponent(externalReferenceComponent, isConfigurationEnabled);
							incomingComponent.ReplaceExternalReference(externalReferenceComponent, sameExternalReference);
						}
						foreach (Component parent in parentComponents) {
							var sameParent = FindSameComponent(parent, isConfigurationEnabled);
							incomingComponent.ReplaceParent(parent, sameParent);
						}
						foreach (Component refer in referenceComponents) {
							var sameReference = FindSameComponent(refer, isConfigurationEnabled);
							incomingComponent.ReplaceReference(refer, sameReference);
						}
					}
				}
			}
			// Remaining incoming entries are added: paths already present get the extra variants
			// appended, and new paths also take document's primary component.
			foreach (var refCompKeyValue in document.SourceCadFilePathToMultipleComponents) {
				var key = refCompKeyValue.Key;
				if (SourceCadFilePathToMultipleComponents.ContainsKey(key)) {
					SourceCadFilePathToMultipleComponents[key].AddRange(refCompKeyValue.Value);
				} else {
					SourceCadFilePathToMultipleComponents.Add(key, refCompKeyValue.Value);
					SourceCadFilePathToComponent.Add(key, document.SourceCadFilePathToComponent[key]);
				}
			}
		}

		/// <summary>
		/// Sets the type to ElSimulation for any component whose path ends in .sim or .fem,
		/// ignoring case; an exception for one entry skips only that entry.
		/// </summary>
		private static void UpdateComponentType(Dictionary<string, Component> sourceCadFilePathToComponent) {
			foreach (var keyValue in sourceCadFilePathToComponent) {
				try {
					var filePath = keyValue.Key;
					var component = keyValue.Value;
					var ext = Path.GetExtension(filePath);
					if (String.Compare(ext, ".sim", StringComparison.OrdinalIgnoreCase) == 0 || String.Compare(ext, ".fem", StringComparison.OrdinalIgnoreCase) == 0) {
						component.Type = Component.ComponentType.ElSimulation;
					}
				} catch { }
			}
		}

		/// <summary>
		/// Copies every XML attribute into Properties, then maps selected XML attributes to user
		/// attributes through SystemProperty.ComponentAttributeMap, whose key is the user attribute
		/// and whose value is the XML attribute name, the reverse of AppendUserAttribute. Only
		/// direct UserAttributeArray/UserAttribute children are read here, unlike the searches at
		/// any depth in LoadMcx.
		/// </summary>
		private static void UpdateComponentAttribute(Component component, XmlElement compElem) {
			foreach (XmlAttribute attr in compElem.Attributes) {
				component.Properties[attr.Name] = attr.Value;
			}
			// A missing or unparsable Modified attribute leaves component.Modified unchanged.
			if (bool.TryParse(compElem.GetAttribute("Modified"), out bool attrModified)) {
				component.Modified = attrModified;
			}
			foreach (var pair in SystemProperty.ComponentAttributeMap()) {
				var attrValue = compElem.GetAttribute(pair.Value);
				if (!string.IsNullOrEmpty(attrValue)) {
					component.AddUserAttribute(pair.Key, attrValue, "ElString");
				}
			}
			var userAttrNodes = compElem.SelectNodes(@"./UserAttributeArray/UserAttribute");
			foreach (XmlNode userAttrNode in userAttrNodes) {
				var userAttrNameAttrValueElem = userAttrNode.SelectSingleNode("Name");
				if (userAttrNameAttrValueElem != null && userAttrNameAttrValueElem.Attributes["value"] != null) {
					string userAttrAttrTypeNameAttrValueValue = "";
					XmlNode userAttrAttrTypeNameAttrValueElem = userAttrNode.SelectSingleNode("AttrTypeName");
					if (userAttrAttrTypeNameAttrValueElem != null && userAttrAttrTypeNameAttrValueElem.Attributes["value"] != null) {
						userAttrAttrTypeNameAttrValueValue = userAttrAttrTypeNameAttrValueElem.Attributes["value"].Value;
					}
					string categoryName = "";
					XmlNode userAttrCategoryAttrValueElem = userAttrNode.SelectSingleNode("Category");
					if (userAttrCategoryAttrValueElem != null && userAttrCategoryAttrValueElem.Attributes["value"] != null) {
						categoryName = userAttrCategoryAttrValueElem.Attributes["value"].Value;
					}
					// Without an AttrTypeName the entry is an ordinary user attribute, prefixed
					// with "Category/" for Solid Edge when a category is present. AttrTypeName
					// "Configuration" makes it a configuration attribute, and any other
					// AttrTypeName is ignored. Example: Solid Edge Category "Custom" with Name
					// "Weight" gives "Custom/Weight", which CreateUserAttribute splits back apart.
					var userAttrValueNode = userAttrNode.SelectSingleNode("Value");
					if (userAttrValueNode != null && userAttrValueNode.Attributes["Type"] != null && userAttrValueNode.Attributes["value"] != null) {
						if (string.IsNullOrEmpty(userAttrAttrTypeNameAttrValueValue)) {
							if (SourceSystemName.IsSolidEdgeSourceSystemName(component.SourceSystemName) && !string.IsNullOrEmpty(categoryName)) {
								component.AddUserAttribute(categoryName + "/" + userAttrNameAttrValueElem.Attributes["value"].Value, userAttrValueNode.Attributes["value"].Value, userAttrValueNode.Attributes["Type"].Value);
							} else {
								component.AddUserAttribute(userAttrNameAttrValueElem.Attributes["value"].Value, userAttrValueNode.Attributes["value"].Value, userAttrValueNode.Attributes["Type"].Value);
							}
						} else if (userAttrAttrTypeNameAttrValueValue == "Configuration") {
							component.AddConfigAttribute(userAttrNameAttrValueElem.Attributes["value"].Value, userAttrValueNode.Attributes["value"].Value, userAttrValueNode.Attributes["Type"].Value);
						}
					}
				}
			}
		}

		/// <summary>
		/// Every property becomes a UserAttribute element. A property whose key is in
		/// ComponentAttributeMap is also written as the mapped XML attribute on the element, so
		/// LoadMcx sees it in both forms. Additional user attributes are written only as
		/// UserAttribute elements.
		/// </summary>
		private static void AppendUserAttribute(string systemName, XmlDocument document, XmlElement component, Dictionary<string, string> properties, Dictionary<string, string> additionalUserAttributes) {
			XmlElement userAttList = document.CreateElement("UserAttributeArray");
			component.AppendChild(userAttList);
			var compAttrMap = SystemProperty.ComponentAttributeMap();
			if (properties != null) {
				foreach (var pair in properties) {
					var key = pair.Key;
					var value = pair.Value;
					XmlElement userAtt = CreateUserAttribute(systemName, document, key, value);
					userAttList.AppendChild(userAtt);
					if (compAttrMap.TryGetValue(key, out string val)) {
						component.SetAttribute(val, value);
					}
				}
			}
			if (additionalUserAttributes != null) {
				foreach (var pair in additionalUserAttributes) {
					XmlElement userAtt = CreateUserAttribute(systemName, document, pair.Key, pair.Value);
					userAttList.AppendChild(userAtt);
				}
			}
		}

		/// <summary>
		/// Reads the value attribute of the first Name and first Value descendants. Both elements
		/// must exist, because the indexer returns null for a missing one and GetAttribute then
		/// throws; a missing value attribute reads as an empty string.
		/// </summary>
		private static void GetUserAttributeInfo(XmlNode attrNode, out string attrKey, out string attrValue) {
			XmlElement attrElem = (XmlElement)attrNode;
			XmlElement nameElem = (XmlElement)attrElem.GetElementsByTagName("Name")[0];
			attrKey = nameElem.GetAttribute("value");
			XmlElement valueElem = (XmlElement)attrElem.GetElementsByTagName("Value")[0];
			attrValue = valueElem.GetAttribute("value");
		}

		/// <summary>
		/// Renames in place by rewriting the value attribute of the first Name descendant, the same
		/// element GetUserAttributeInfo reads.
		/// </summary>
		private static void SetUserAttributeName(XmlNode attrNode, string attrName) {
			XmlElement attrElem = (XmlElement)attrNode;
			XmlElement nameElem = (XmlElement)attrElem.GetElementsByTagName("Name")[0];
			nameElem.SetAttribute("value", attrName);
		}

		/// <summary>
		/// For Solid Edge, a key containing '/' is split at the first '/' only, so "A/B/C" gives
		/// Category "A" and Name "B/C". The value is always typed ElString, and a Category element
		/// is added only when a category was split off.
		/// </summary>
		public static XmlElement CreateUserAttribute(string systemName, XmlDocument document, string propertyKey, string propertyValue) {
			var categoryName = "";
			if (SourceSystemName.IsSolidEdgeSourceSystemName(systemName)) {
				var tokens = propertyKey.Split(new char[] { '/' }, 2);
				if (tokens.Length > 1) {
					categoryName = tokens[0];
					propertyKey = tokens[1];
				}
			}
			XmlElement name = document.CreateElement("Name");
			name.SetAttribute("value", propertyKey);
			XmlElement val = document.CreateElement("Value");
			val.SetAttribute("Type", "ElString");
			val.SetAttribute("value", propertyValue);
			XmlElement userAtt = document.CreateElement("UserAttribute");
			userAtt.SetAttribute("Type", "ElUserAttribute");
			userAtt.AppendChild(name);
			userAtt.AppendChild(val);
			if (!string.IsNullOrEmpty(categoryName)) {
				XmlElement category = document.CreateElement("Category");
				category.SetAttribute("value", categoryName);
				userAtt.AppendChild(category);
			}
			return userAtt;
		}

		/// <summary>
		/// Returns the same parsed name LoadMcx derives when its systemName argument is empty.
		/// </summary>
		public static string GetSystemName(XmlDocument inputDoc) {
			return ConvertSourceSystemName(inputDoc.DocumentElement.GetAttribute("SourceSystemName"));
		}

		/// <summary>
		/// Returns only the name part that SourceSystemName parses, dropping the version.
		/// </summary>
		public static string ConvertSourceSystemName(string sourceSystemName) {
			return SourceSystemName.ParseSystemNameAndVersion(sourceSystemName).Name;
		}
	}
}
