// Stand-in for StructureMap 2.x PluggableAttribute (NuGet's StructureMap 4.x no longer has it).
// It names a concrete class under the key that StructureMap.config uses for it.
using System;

namespace StructureMap
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class PluggableAttribute : Attribute
    {
        private readonly string concreteKey;
        private readonly string description;

        public PluggableAttribute(string theConcreteKey) : this(theConcreteKey, "")
        {
        }

        public PluggableAttribute(string theConcreteKey, string theDescription)
        {
            concreteKey = theConcreteKey;
            description = theDescription;
        }

        public string ConcreteKey
        {
            get { return concreteKey; }
        }

        public string Description
        {
            get { return description; }
        }
    }
}
