/*
 * Raised when no type definition with the given name is found, such as the root document type.
 */
using System;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus
{
    public class TypeDefinitionNotFound : Exception
    {
        public TypeDefinitionNotFound(string name)
            : base("Could not find type definition '" + name + "'")
        { }
    }
}
