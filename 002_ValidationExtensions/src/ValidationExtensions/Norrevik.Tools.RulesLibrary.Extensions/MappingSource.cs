/*
 * Holds Mapping objects built from XML nodes in one flat list, and also keeps level-0 mappings in
 * a separate top-level list. GetChildMappings finds children by level and parent name, so a tree
 * can be walked starting from TopLevelMappings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    internal class MappingSource
    {
        internal List<Mapping> TopLevelMappings { get; set; }
        internal List<Mapping> AllMappings { get; set; }

        internal MappingSource()
        {
            TopLevelMappings = new List<Mapping>();
            AllMappings = new List<Mapping>();
        }

        internal IEnumerable<Mapping> GetChildMappings(Mapping mapping)
        {
            // A child sits exactly one level below and names this mapping as its parent, ignoring
            // case. Deeper descendants need repeated calls.
            return AllMappings.Where(m => m.Level == mapping.Level + 1
                                       && mapping.MappingName.Equals(m.Parent, StringComparison.InvariantCultureIgnoreCase));
        }

        internal void Add(XPathNavigator nav)
        {
            var mapping = new Mapping(nav);

            AllMappings.Add(mapping);
            // Every mapping goes into AllMappings, and level-0 ones are also listed as top level,
            // both in insertion order.
            if (mapping.Level == 0)
            {
                TopLevelMappings.Add(mapping);
            }
        }

        internal void AddRange(XPathNodeIterator nodes)
        {
            foreach (XPathNavigator node in nodes)
            {
                Add(node);
            }
        }

        internal static MappingSource FromNodes(XPathNodeIterator mappingNodes)
        {
            var src = new MappingSource();
            src.AddRange(mappingNodes);
            return src;
        }
    }
}
