using CsvHelper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Zennorio.Taxonomy2
{
	public class TaxonomyDatabase
	{
		#region Fields
		//The key is the Id, and the value is the node!
		private readonly ReadOnlyDictionary<int, TaxonomyNode> nodesById;

		private readonly ReadOnlyDictionary<int, List<TaxonomyNode>> childrenOfParent;

		private readonly TaxonomyMappings.Legacy legacy_name_to_id_mapping;

		/// <summary>
		/// discontinued_id --> new_id
		/// </summary>
		private readonly TaxonomyMappings.Discontinued discontinued_id_mapping;

		private readonly ReadOnlyDictionary<int, int> depthById;

		private readonly ReadOnlyDictionary<int, List<TaxonomyNode>> nodesByDepth;

		private readonly ReadOnlyCollection<string> constantsToFillIn;

		/// <summary>
		/// This shared empty array is returned for nodes with no children, so no new array is
		/// allocated.
		/// </summary>
		private static readonly TaxonomyNode[] NoChildren = new TaxonomyNode[0];
		#endregion



		#region Constructors
		private TaxonomyDatabase(List<TaxonomyNode> nodes, List<CultureInfo> languages, List<string> constants, TaxonomyMappings.Legacy legacyMappings, TaxonomyMappings.Discontinued discontinuedMappings)
		{
			if (nodes == null || nodes.Count == 0)
				throw new ArgumentException("No nodes!");
			if (languages == null || languages.Count == 0)
				throw new ArgumentException("No languages!");
			// CultureInfo equality compares culture names, so two columns with the same name count
			// as duplicates.
			if (languages.Count != languages.Distinct().Count())
				throw new ArgumentException("Duplicate languages found!");
			if (constants == null || constants.Count == 0)
				throw new ArgumentException("No constants!");
			if (constants.Count != constants.Distinct(TaxonomyNode.ConstantNameComparer).Count())
				throw new ArgumentException("Duplicate constant names found!");

			this.Nodes = (new ReadOnlyCollection<TaxonomyNode>(nodes));
			this.Languages = (new ReadOnlyCollection<CultureInfo>(languages));
			this.Constants = (new ReadOnlyCollection<string>(constants));
			// These constants are never averaged or inherited, so a missing value stays NaN.
			this.constantsToFillIn = (new ReadOnlyCollection<string>(constants.Where(c => !SkipFillingInConstant(c)).ToArray()));


			#region nodesById and childrenOfParent
			// Dictionary.Add throws ArgumentException on a duplicate ID.
			var sortedNodesById = new Dictionary<int, TaxonomyNode>();
			foreach (var node in nodes)
				sortedNodesById.Add(node.Id, node);
			nodesById = (new ReadOnlyDictionary<int, TaxonomyNode>(sortedNodesById));





			var sortedChildrenOfParent = new Dictionary<int, List<TaxonomyNode>>();


			var rawDepthById = new Dictionary<int, int>();
			var rawNodesByDepth = new Dictionary<int, List<TaxonomyNode>>();


			//nodesByDepth
			foreach (var node in nodes)
			{
				// Nodes must be listed so that every parent comes before its children, because a
				// child's depth is looked up from its parent's entry. Otherwise this throws
				// KeyNotFoundException. Roots take a parent depth of -1, so their own depth is 0.
				int parent_depth = node.IsRoot ? -1 : rawDepthById[node.ParentId];
				int our_depth = parent_depth + 1;



				rawDepthById.Add(node.Id, our_depth);


				//{ nodesByDepth
				if (!rawNodesByDepth.TryGetValue(our_depth, out List<TaxonomyNode> list))
				{
					list = new List<TaxonomyNode>();
					rawNodesByDepth.Add(our_depth, list);
				}

				list.Add(node);
				//}



				//{ childrenById (part of it, so to speak), there we go:
				if (!sortedChildrenOfParent.TryGetValue(node.ParentId, out List<TaxonomyNode> list2))
				{
					list2 = new List<TaxonomyNode>();
					sortedChildrenOfParent.Add(node.ParentId, list2);
				}

				list2.Add(node);
				//}
			}

			this.childrenOfParent = (new ReadOnlyDictionary<int, List<TaxonomyNode>>(sortedChildrenOfParent));

			this.depthById = (new ReadOnlyDictionary<int, int>(rawDepthById));
			this.nodesByDepth = (new ReadOnlyDictionary<int, List<TaxonomyNode>>(rawNodesByDepth));
			#endregion nodesById and childrenOfParent



			#region mappings
			//This form doesn't mean that we are setting the field twice...

			this.legacy_name_to_id_mapping = legacyMappings ?? throw new ArgumentNullException(nameof(legacyMappings));
			this.discontinued_id_mapping = discontinuedMappings ?? throw new ArgumentNullException(nameof(discontinuedMappings));
			#endregion mappings
		}
		#endregion Constructors



		#region Public properties
		/// <summary>
		/// All taxa in the database,
		/// sorted by their ID (ascending) with default sorting (which uses ordinal for strings).
		/// </summary>
		public ReadOnlyCollection<TaxonomyNode> Nodes { get; }


		/// <summary>
		/// All languages which the database supports. The first one is the default one.
		/// The order of this list is the same as the columns are sorted in the database file, and in the <see cref="TaxonomyNode"/> instances.
		/// </summary>
		public ReadOnlyCollection<CultureInfo> Languages { get; }

		/// <summary>
		/// All names of floating point constants which the database has declared.
		/// The order of this list is the same as the columns are sorted in the database file, and in the <see cref="TaxonomyNode"/> instances.
		/// </summary>
		public ReadOnlyCollection<string> Constants { get; }

		/// <summary>
		/// Empty database will throw an exception (since <see cref="Enumerable.Max{TSource}(IEnumerable{TSource})"/> doesn't work on empty IEnumerables).
		/// </summary>
		public int MaxDepth => depthById.Values.Max();
		#endregion Public properties


		#region Finding By Id
		/// <summary>
		/// Tries to find a node with the specified Id.
		/// This method also handles discontinued Ids!
		/// </summary>
		/// <returns>null if a matching node wasn't found.</returns>
		public TaxonomyNode FindNode(int id)
		{
			if (nodesById.TryGetValue(id, out TaxonomyNode node))
				return node;
			else
			{
				// An ID that is neither current nor mapped gives null. An ID that maps to a target
				// which does not exist throws instead.
				int? discontinuedMapping = discontinued_id_mapping[id];
				if (discontinuedMapping.HasValue)
				{
					if (nodesById.TryGetValue(discontinuedMapping.Value, out node))
						return node;
					else throw new KeyNotFoundException($"Discontinued ID detected, but the mapped ID is unknown! (mapping: {id} --> {discontinuedMapping.Value})");
				}
				else return null;
			}
		}

		/// <summary>
		/// A version of <see cref="FindNode(int)"/> which doesn't throw an exception when encountering a discontinued index without mapping,
		/// and doesn't use the alternate mapping by a discontinued mapping (only returns with an exact match).
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		internal TaxonomyNode FindNodeWithoutMappedFallback(int id)
		{
			if (!nodesById.TryGetValue(id, out TaxonomyNode node))
				return null;
			else
				return node;
		}

		public TaxonomyNode GetParent(TaxonomyNode node) => FindNode(node.ParentId);

		public TaxonomyNode[] GetRoots()
		{
			return Nodes.Where(n => n.IsRoot).ToArray();
		}

		/// <summary>
		/// Finds the children of the specified ID.
		/// Sorted by ID (there's no direct access to ID sorted children, but we can create the same list from the nodes sorted by their id).
		/// </summary>
		public TaxonomyNode[] GetChildren(int parentId)
		{
			//The children order should agree with the constructor (it constructs these lists in such an order).
			if (childrenOfParent.TryGetValue(parentId, out List<TaxonomyNode> siblings))
				return siblings.ToArray();
			else
				return NoChildren;
		}

		/// <summary>
		/// Finds the children of the specified node, sorted by ID.
		/// </summary>
		public TaxonomyNode[] GetChildren(TaxonomyNode parent)
		{
			if (parent == null) throw new ArgumentNullException(nameof(parent));
			return GetChildren(parent.Id);
		}
		#endregion Finding By Id


		#region Finding By Other
		public TaxonomyNode FindNodeByLegacyName(string legacyLatinName)
		{
			int? id = legacy_name_to_id_mapping[legacyLatinName];
			if (!id.HasValue)
				throw new KeyNotFoundException("Could not find legacy latin name! (" + legacyLatinName + ")");
			// A name that maps to an ID missing from the tree throws KeyNotFoundException from the
			// dictionary.
			return nodesById[id.Value];
		}
		#endregion Finding By Other



		#region Processing
		public int GetDepth(TaxonomyNode node)
		{
			if (node == null) throw new ArgumentNullException(nameof(node));
			// The parent is found through FindNode, so discontinued parent IDs are followed. Roots
			// have depth 0.
			var parent = GetParent(node);
			if (parent != null)
			{
				return GetDepth(parent) + 1;
			}
			else return 0;
		}

		/// <summary>
		/// Gets all mappings in the database.
		/// Key = name
		/// Value = ID
		/// </summary>
		public KeyValuePair<string, int>[] GetAllLegacyMappings()
		{
			return legacy_name_to_id_mapping.ToArray();
		}
		public KeyValuePair<int, int>[] GetAllDiscontinuedMappings()
		{
			return discontinued_id_mapping.ToArray();
		}

		public void FillConstants()
		{
			//We'll do it with a breadth first algorithm.
			//This is exactly the opposite of the search, we begin at the roots, and floating point numbers are added that way...
			//Then, we do a post-order traversal to fill-in the missing values


			//The virtual root is to make things more consistent, otherwise we would end up with having 2^number_of_roots instead of number_of_roots + 1.
			//Since a node can be its own root, this isn't as simple as it sounds.
			var virtualRoot = new TaxonomyNode(int.MaxValue, int.MaxValue - 1, "virtual root", null, null);

			//id -1 will never pop up (ids start with 1), so we have no clash with virtual root (provided it has the id [int.MaxValue])


			//Breadth First will first fill in the missing values of the leaf-nodes at the bottom,
			//we're recursing from the top with Depth First. Values will be percolated upwards, and that's OK.


			foreach (string name in Constants)
				virtualRoot.SetConstant(name, double.NaN);
			// This walks the levels deepest first. A parent is then averaged only after its
			// children have been filled from their own children, so measured values move up
			// through every level.
			foreach (var depth in nodesByDepth.Keys.Reverse()) //Most likely in an ascending order
			{
				var list = nodesByDepth[depth];
				foreach (var node in list)
				{
					if (childrenOfParent.TryGetValue(node.Id, out List<TaxonomyNode> children))
						FillParentFromChildren(node, children);
				}
			}

			// The virtual root averages the real roots. It becomes the last fallback for a
			// constant that no root ended up with.
			FillParentFromChildren(virtualRoot, GetRoots().ToList());

			// This pass runs top-down. Each parent is complete before its children copy from it,
			// so values move down as far as needed. Roots have no parent and copy from the virtual
			// root. A constant that no node in the whole tree has stays NaN.
			foreach (var depth in nodesByDepth.Keys)
			{
				foreach (var node in nodesByDepth[depth])
				{
					FillChildFromDirectParent(node, virtualRoot);
				}
			}

			// This runs after filling, because the flag constant must not be averaged or removed
			// too early. The flag is dropped from every node. Where it is exactly 1, that node's
			// radial reference velocity is also removed.
			GetRoots().ToList().ForEach(OptionallyRemoveRadialRefVelocity);
		}

		/// <summary>
		/// Fills in missing constants in <paramref name="parent"/> from <paramref name="children"/>.
		/// The new value will be the average of its existing children.
		/// This method is safe, it doesn't overwrite anything predefined.
		/// </summary>
		private void FillParentFromChildren(TaxonomyNode parent, List<TaxonomyNode> children)
		{
			var tempList = new List<TaxonomyNode>();

			foreach (string constName in constantsToFillIn)
			{
				if (double.IsNaN(parent.Constants[constName]))
				{
					tempList.Clear();


					foreach (var child in children)
					{
						if (!double.IsNaN(child.Constants[constName]))
							tempList.Add(child);
					}

					if (tempList.Count > 0)
					{
						// Only children that have a value are averaged. For example, children
						// holding 2.0, 4.0 and NaN give 3.0.
						double averageOfChildren = tempList.Select(c => c.Constants[constName]).Average();

						parent.SetConstant(constName, averageOfChildren);
					}

					//else will be set in FillChildFromDirectParent
				}
			}
		}

		private void FillChildFromDirectParent(TaxonomyNode child, TaxonomyNode virtualRoot)
		{
			// A root has no parent, so it falls back to the virtual root.
			var parent = GetParent(child) ?? virtualRoot;
			foreach (var constName in constantsToFillIn)
			{
				if (double.IsNaN(child.Constants[constName]))
				{
					var value = parent.Constants[constName];
					child.SetConstant(constName, value);
				}
			}
		}

		internal static bool SkipFillingInConstant(string constantName)
		{
			return string.Equals(constantName, "Average moisture content of green wood %", StringComparison.Ordinal) ||
				   string.Equals(constantName, RemoveRadialVelocityKey, StringComparison.Ordinal);
		}
		private const string RemoveRadialVelocityKey = "Use only neighboring measurements for velocity";
		private void OptionallyRemoveRadialRefVelocity(TaxonomyNode node)
		{
			// The flag counts only when it is exactly 1. A missing flag or any other value keeps
			// the velocity.
			bool radVelocityMustBeNull = node.Constants.TryGetValue(RemoveRadialVelocityKey, out double flag) && flag == 1;

			node.RemoveConstant(RemoveRadialVelocityKey);

			if (radVelocityMustBeNull)
				node.RemoveConstant("Radial Reference Velocity (m/s)");

			// The recursion covers every descendant of the given root.
			if (childrenOfParent.TryGetValue(node.Id, out List<TaxonomyNode> children))
				children.ForEach(OptionallyRemoveRadialRefVelocity);
		}
		#endregion Processing



		#region Parsing
		public static TaxonomyDatabase ParseFile(string databaseFilePath, string legacyMappingFilePath, string discontinuedMappingFilePath)
		{
			// With leaveOpen false, the CSV reader disposes the database reader when it finishes.
			return ParseFile(new StreamReader(databaseFilePath),
							 new StreamReader(legacyMappingFilePath),
							 new StreamReader(discontinuedMappingFilePath),
							 false);
		}

		public static TaxonomyDatabase ParseFile(Stream databaseStream, Stream legacyMappingStream, Stream discontinuedMappingStream, bool leaveDbStreamOpen)
		{
			return ParseFile(new StreamReader(databaseStream),
							 new StreamReader(legacyMappingStream),
							 new StreamReader(discontinuedMappingStream),
							 leaveDbStreamOpen);
		}

		public static TaxonomyDatabase ParseFile(TextReader databaseReader, TextReader legacyMappingReader, TextReader discontinuedMappingReader, bool leaveDbReaderOpen)
		{
			CsvHelper.Configuration.CsvConfiguration cnf = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
			{

				DetectColumnCountChanges = true,
				IgnoreBlankLines = false,
				LeaveOpen = leaveDbReaderOpen
			};

			var nodes = new List<TaxonomyNode>();
			var languages = new List<CultureInfo>();
			var constantNames = new List<string>();


			//Format:
			//ID,Parent ID,Latin,en-US,fr-FR,Age,Bending,Biomass
			using (var reader = new CsvReader(databaseReader, cnf))
			{
				ParseColumnHeaders(languages, constantNames, reader);

				TaxonomyNode node;
				while ((node = ParseNextRecord(languages, constantNames, reader)) != null)
				{
					nodes.Add(node);
				}
			}


			var legacy = TaxonomyMappings.Legacy.LoadFrom(legacyMappingReader);
			var discontinued = TaxonomyMappings.Discontinued.LoadFrom(discontinuedMappingReader);
			return new TaxonomyDatabase(nodes, languages, constantNames, legacy, discontinued);
		}

		internal static class CsvColumnHeader
		{
			internal const string ID = "ID";
			internal const string ParentID = "Parent ID";
			internal const string Latin = "Latin";
		}
		private static void ParseColumnHeaders(List<CultureInfo> languages, List<string> constantNames,CsvReader reader)
		{
			#region Header
			if (!reader.Read())
				throw new FormatException("Failed to read column headers!");

			int fieldCount = reader.ColumnCount;
			if (fieldCount < 3)
				throw new FormatException("There must be least 3 columns!");

			{//Check reserved columns
				if (!string.Equals(reader.GetField<string>(0), CsvColumnHeader.ID, StringComparison.Ordinal))
					throw new FormatException("Invalid column header! (index: 0)");

				if (!string.Equals(reader.GetField<string>(1), CsvColumnHeader.ParentID, StringComparison.Ordinal))
					throw new FormatException("Invalid column header! (index: 1)");

				if (!string.Equals(reader.GetField<string>(2), CsvColumnHeader.Latin, StringComparison.Ordinal))
					throw new FormatException("Invalid column header! (index: 2)");
			}

			//Handle languages
			int i = 3;
			// Header columns are read as languages until the first one that is not a valid culture
			// name. Every column after that is a constant.
			for (; i < fieldCount; i++)
			{
				try
				{
					var culture = new CultureInfo(reader.GetField<string>(i).Trim());
					languages.Add(culture);
				}
				catch (CultureNotFoundException)
				{
					//The other strings aren't languages.
					//Found all languages.
					break;
				}
			}
			// en-US must be among the languages, wherever it sits.
			if (languages.FirstOrDefault(lang => string.Equals(lang.Name, "en-US", StringComparison.Ordinal)) == null)
				throw new FormatException("Default (English) language not found!");

			//Handle constant names
			for (; i < fieldCount; i++)
			{
				string fieldValue = reader.GetField<string>(i).Trim();
				// A blank constant header throws, so every constant has a usable key.
				if (string.IsNullOrWhiteSpace(fieldValue))
					throw new ArgumentException("Invalid constant name!");
				else
				{
					constantNames.Add(fieldValue);
				}
			}
			#endregion
		}
		private static TaxonomyNode ParseNextRecord(List<CultureInfo> languages, List<string> constantNames, CsvReader reader)
		{
			if (!reader.Read()) return null;

			string fieldValue = reader.GetField<string>(0);
			int id = int.Parse(fieldValue, NumberStyles.Integer, CultureInfo.InvariantCulture);
			fieldValue = reader.GetField<string>(1);
			int parentId = int.Parse(fieldValue, NumberStyles.Integer, CultureInfo.InvariantCulture);

			// A node that is its own parent is rejected here. Deeper cycles are not checked.
			if (id == parentId) throw new FormatException("A node can not be it's own parent!");

			string latin  = reader.GetField<string>(2);


			int fieldIdx = 3;//First language
			//These strings / Latin names are stored in the same order as the /columns/ in the database file. ([Dictionary] doesn't guarantee any particular order.)

			var translations = new Dictionary<CultureInfo, string>(CultureInfoComparer.Default);
			foreach (var language in languages)
			{
				fieldValue = reader.GetField<string>(fieldIdx);
				fieldIdx++;

				// Blank translations are left out, so the node simply has no name in that
				// language.
				if (!string.IsNullOrWhiteSpace(fieldValue))
				{
					//The calling code has already checked that there is no duplicates in 'languages'
					translations.Add(language, fieldValue);
				}
			}



			//Note that we have to being and fill the constants, even if they were not explicitly given in the file,
			//because we have to know which keys exist.
			var constants = new Dictionary<string, double>(TaxonomyNode.ConstantNameComparer);
			foreach(var constName in constantNames)
			{
				fieldValue = reader.GetField<string>(fieldIdx);
				fieldIdx++;

				// An empty cell becomes NaN. The key is still added, so every node carries every
				// constant, and NaN marks it as missing for FillConstants.
				double constValue = double.NaN;
				if (!string.IsNullOrWhiteSpace(fieldValue))
				{
					constValue = ParseDouble(fieldValue, id);
				}

				//The calling code has already checked that there is no duplicates in 'constantNames'
				constants.Add(constName, constValue);
			}

			return new TaxonomyNode(id, parentId, latin, translations, constants);
		}


		private static double ParseDouble(string str, int speciesId)
		{
			if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
				return value;
			throw new FormatException($"Failed to parse \"{str}\" as double! (species id: {speciesId})");
		}
		#endregion Parsing



		#region Serializing
		/// <param name="filePath">See <see cref="FileMode.Create"/> for behavior... (overwrite with new empty file if it already exists)</param>
		public void SaveTo(string filePath)
		{
			using (var textWriter = new StreamWriter(filePath))
			{
				SaveTo(textWriter, false);
			}
		}

		/// <param name="leaveDbWriterOpen">You should still dispose / close the <paramref name="textWriter"/>, 
		/// because the underlying stream still has file handles or buffered data or something...</param>
		public void SaveTo(TextWriter textWriter, bool leaveDbWriterOpen)
		{
			CsvHelper.Configuration.CsvConfiguration cnf = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
			{
				LeaveOpen = leaveDbWriterOpen
			};
			//usings - can't avoid using like this, because we're using 'leaveOpen: false'... anyway.
			using (var writer = new CsvWriter(textWriter, cnf))
			{
				SaveTo(writer);
			}
		}

		private void SaveTo(CsvWriter writer)
		{
			writer.WriteField(CsvColumnHeader.ID);
			writer.WriteField(CsvColumnHeader.ParentID);
			writer.WriteField(CsvColumnHeader.Latin);

			foreach (var l in Languages)
				writer.WriteField(l.Name);

			foreach (var c in Constants)
				writer.WriteField(c);

			//Dump the constants in the same style as above.

			writer.NextRecord();

			// Rows are written by depth, then in ascending ID order. A parent's row therefore
			// always comes before its children's, which the loader needs for depth lookups.
			foreach (var node in Nodes.OrderBy(n => depthById[n.Id]).ThenBy(n => n.Id))
			{
				writer.WriteField(node.Id);
				writer.WriteField(node.ParentId);
				// rawLatin is written because the loader reads this column back as the raw Latin
				// field.
				writer.WriteField(node.rawLatin); //Don't use .FirstLatin, that could be e.g. "\"Taxon (synonym)\""... ("rawLatin" does both "joining of arrays" and "escapes")

				foreach (var l in Languages)
				{
					var str = node.GetRawTranslationsOrNull(l);
					if (string.IsNullOrEmpty(str))
						writer.WriteField(string.Empty);//Empty string or string with only whitespace
					else
						writer.WriteField(str);
				}

				//Write the constants in the same order as declared in the first line of the csv file!
				//Do not write constants that do not exist in that list though!
				//These constants are a part of the database format, and are not associated with one particular node.
				//NaN is omitted.
				foreach (var c in Constants)
				{
					// NaN and absent constants are written as empty cells, which parse back to
					// NaN.
					if (!node.Constants.TryGetValue(c, out double value) || double.IsNaN(value))
						writer.WriteField(string.Empty);
					else
						writer.WriteField(ToShortestRoundTrip(value));
				}

				writer.NextRecord();
			}
		}
		#endregion Serializing



		#region Private helper methods
		/// <returns>The shortest string representation of the value which guarantee the exact same floating point value on parsing.</returns>
		private static string ToShortestRoundTrip(double value)
		{
			// "R" can give a string that does not parse back to the same double, so it is checked
			// against "G17". For example, 0.1 gives "0.1" with R and "0.10000000000000001" with
			// G17, and the shorter one is kept when it round-trips.
			string onlyUse15Digits = value.ToString("R", CultureInfo.InvariantCulture);//use round-trip flag instead of default overload
			string alwaysUse17Digits = value.ToString("G17", CultureInfo.InvariantCulture);

			if (double.IsNaN(value) || value == double.Parse(onlyUse15Digits, NumberStyles.Float, CultureInfo.InvariantCulture))
			{
				if(onlyUse15Digits.Length <= alwaysUse17Digits.Length)
					return onlyUse15Digits;
			}
			return alwaysUse17Digits;
		}
		#endregion Private helper methods



		#region Searching
		public readonly struct SearchResult
		{
			internal SearchResult(TaxonomyNode node, TaxonomyNode.StringMatchKind latinMatchKind, TaxonomyNode.StringMatchKind translationMatchKind, string latinMatch, string translationMatch)
			{
				this.Node = node;
				this.LatinMatchKind = latinMatchKind;
				this.TranslationMatchKind = translationMatchKind;
				this.LatinMatch = latinMatch;
				this.TranslationMatch = translationMatch;
			}


			public TaxonomyNode Node { get; }
			public TaxonomyNode.StringMatchKind LatinMatchKind { get; }
			public TaxonomyNode.StringMatchKind TranslationMatchKind { get; }
			public string LatinMatch { get; }
			public string TranslationMatch { get; }

			/// <param name="searchLanguage">
			/// Null means that we are to search among Latin names (in which case <see cref="LatinMatch"/> will be used).
			/// </param>
			/// <param name="returnMatchAtFront">
			/// Only applicable when <paramref name="returnAllAliases"/> is true.
			/// The match would not usually be at the front of the list.
			/// If the resulting list/array is to be displayed, then this should set to true (which is default).
			/// </param>
			public string GetDisplayString(CultureInfo searchLanguage, bool returnAllAliases, bool returnMatchAtFront = true)
			{
				bool latinMatch = searchLanguage == null;
				string match = latinMatch ? this.LatinMatch : this.TranslationMatch;

				if (!returnAllAliases)
				{
					// When there is no recorded match, this falls back to the node's first name in
					// the requested language, which can be null.
					if (!string.IsNullOrEmpty(match)) return match;


					if (!latinMatch)
					{
						return this.Node.GetFirstTranslationOrNull(searchLanguage);
					}
					else return Node.FirstLatin;
				}

				ReadOnlyCollection<string> allAliases = TaxonomyNode.EmptyStringCollection;

				if (latinMatch)
				{
					allAliases = Node.Latin;
				}
				else
				{
					if (Node.Translations.TryGetValue(searchLanguage, out ReadOnlyCollection<string> translations))
						allAliases = translations;
				}




				if (returnMatchAtFront && !string.IsNullOrEmpty(match))
				{
					// The match is placed first, and an exact ordinal duplicate of it is removed
					// from the remaining aliases.
					return TaxonomyStringNormalizer.Join((new string[] { match }).Concat(allAliases.Where(str => !string.Equals(str, match, StringComparison.Ordinal))).ToArray());
				}
				else return TaxonomyStringNormalizer.Join(allAliases);
			}

			public override string ToString()
			{
				// Flag names are shown with " | " between them. For example, "FrontMatch,
				// Contains" becomes "FrontMatch | Contains".
				if (LatinMatchKind == TaxonomyNode.StringMatchKind.None)
					return (TranslationMatch + " (" + TranslationMatchKind.ToString().Replace(", ", " | ") + ")");
				else
					return (LatinMatch + " (" + LatinMatchKind.ToString().Replace(", ", " | ") + ")");
			}
		}


		public IEnumerable<SearchResult> FindNodesMatching(string searchString, CultureInfo searchLanguage, CompareOptions compareOptions = CompareOptions.IgnoreCase)
		{
			// Front matches rank first, then word-front matches, then plain contains. At each
			// level a Latin match ranks above a translation match. Ties are ordered by first Latin
			// name, compared ordinally.
			return FindNodesMatching_Unsorted(searchString, searchLanguage, compareOptions)
						.OrderByDescending(s => s.LatinMatchKind.HasFlag(TaxonomyNode.StringMatchKind.FrontMatch))
						.ThenByDescending(s => s.TranslationMatchKind.HasFlag(TaxonomyNode.StringMatchKind.FrontMatch))

						.ThenByDescending(s => s.LatinMatchKind.HasFlag(TaxonomyNode.StringMatchKind.WordFrontMatch))
						.ThenByDescending(s => s.TranslationMatchKind.HasFlag(TaxonomyNode.StringMatchKind.WordFrontMatch))

						.ThenByDescending(s => s.LatinMatchKind.HasFlag(TaxonomyNode.StringMatchKind.Contains))
						.ThenByDescending(s => s.TranslationMatchKind.HasFlag(TaxonomyNode.StringMatchKind.Contains))
						.ThenBy(t => t.Node.FirstLatin, StringComparer.Ordinal); //For deterministic behavior....
		}
		private IEnumerable<SearchResult> FindNodesMatching_Unsorted(string searchString, CultureInfo searchLanguage, CompareOptions compareOptions)
		{
			// This is an iterator, so even the null-language check runs only when the results are
			// first enumerated. An empty search string yields no results.
			if (string.IsNullOrEmpty(searchString)) yield break;
			if (searchLanguage == null) throw new ArgumentNullException(nameof(searchLanguage));
			var normalizedSearchString = TaxonomyStringNormalizer.NormalizePart(searchString);

			foreach (var node in Nodes.Where(IsGenusOrSpecies))
			{
				bool foundMatch = node.ContainsNormalizedString(normalizedSearchString, searchLanguage, compareOptions, out string latinMatch, out string translationMatch, out TaxonomyNode.StringMatchKind latinMatchKind, out TaxonomyNode.StringMatchKind translationMatchKind);
				if (foundMatch)
					yield return new SearchResult(node, latinMatchKind, translationMatchKind, latinMatch, translationMatch);
			}
		}


		public bool IsGenusOrSpecies(TaxonomyNode node)
		{
			int depth = GetDepth(node);
			// Roots (depth 0) and their direct children (depth 1) are never returned by a search.
			return depth > 1; //We only show things which are in the genus or even more specific.
		}
		#endregion Searching
	}
}
