/*
 * Raised by ExpressionConverter when no searchable field matches a query's field name; FieldName
 * keeps the name as written.
 */
using System;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.MetadataQuery
{
    public class SearchFieldNotFound : Exception
    {
        public string FieldName { get; }

        public SearchFieldNotFound(string field_name)
            : base("Could not find search field '" + field_name + "'")
        {
            FieldName = field_name;
        }
    }
}
