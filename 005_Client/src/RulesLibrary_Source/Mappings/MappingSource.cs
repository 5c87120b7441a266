/*
 * Builds Mapping objects from mapping nodes and keeps them in two lists: every mapping, and the
 * mappings whose Level is 0. Parent-child links are not stored but found on demand by level and
 * parent name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Norrevik.Tools.RulesLibrary
{
    class MappingSource
    {
        internal MappingSource()
        {
            this.TopLevelMappings = new List<Mapping>();
            this.AllMappings = new List<Mapping>();
        }

        internal List<Mapping> TopLevelMappings { get; set; }

        internal List<Mapping> AllMappings { get; set; }

        internal IEnumerable<Mapping> GetChildMappings(Mapping mapping)
        {
            // A child sits exactly one level deeper and names this mapping as Parent, ignoring
            // case. For example, a Level 1 mapping with Parent "orders" is a child of Level 0
            // "Orders". The query is deferred and sees AllMappings as it is when enumerated.
            return
                from m in this.AllMappings
                where
                    m.Level == mapping.Level + 1
                    && mapping.MappingName.Equals(m.Parent, StringComparison.InvariantCultureIgnoreCase)
                select m;
        }

        internal void Add(XPathNavigator nav)
        {
            Mapping mapping = new Mapping(nav);
            AllMappings.Add(mapping);
            if (mapping.Level == 0)
            {
                TopLevelMappings.Add(mapping);
            }
        }

        internal void AddRange(XPathNodeIterator nodes)
        {
            foreach (XPathNavigator node in nodes)
                this.Add(node);
        }

        internal static MappingSource FromNodes(XPathNodeIterator mappingNodes)
        {
            MappingSource source = new MappingSource();
            source.AddRange(mappingNodes);
            return source;
        }
    }
}
