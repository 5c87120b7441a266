/*
 * Describes a named command parameter with an optional description, and collects such parameters
 * in an enumerable set. Implicit conversions let a plain string stand for a parameter with an
 * empty description, and let a parameter be used wherever its name is expected. The set's two Add
 * overloads make collection initializers of {name, description} pairs work, which is how command
 * classes declare their parameters.
 */
using System.Collections.Generic;
using System.Collections;

namespace Norrevik.Tools.RulesLibrary
{
    public class QRulesParameter
    {
        internal QRulesParameter(string name, string description = "")
        {
            this.Name = name;
            this.Description = description;
        }

        internal string Name { get; private set; }
        internal string Description { get; set; }

        public static implicit operator QRulesParameter(string name)
        {
            return new QRulesParameter(name);
        }

        /// <summary>
        /// Yields the name only, and a null parameter makes this throw NullReferenceException.
        /// </summary>
        public static implicit operator string(QRulesParameter param)
        {
            return param.Name;
        }
    }

    public class QRulesParameterSet : IEnumerable<QRulesParameter>
    {
        List<QRulesParameter> m_items = new List<QRulesParameter>();

        public void Add(QRulesParameter parameter)
        {
            m_items.Add(parameter);
        }

        public void Add(string name, string description)
        {
            this.Add(new QRulesParameter(name, description));
        }

        public IEnumerator<QRulesParameter> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
