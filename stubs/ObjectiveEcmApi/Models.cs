// Stand-in for the Objective client library's model classes (PriraTor.ObjectiveEcmApi): only the
// members the connector reads and writes, serialised as JSON for the server stand-in.
using System.Collections.Generic;

namespace PriraTor.ObjectiveEcmApi
{
    public interface INamedObject
    {
        string Id { get; }
        string Name { get; }
    }

    public class Document : INamedObject
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DocumentVersion LatestOpenableVersion { get; set; }
        public List<CatalogueValue> Fields { get; set; }
    }

    public class DocumentVersion
    {
        public string Id { get; set; }
        public int? Revision { get; set; }
        public string VersionLabel { get; set; }
        public string State { get; set; }
        public string Extension { get; set; }
        public long FileSize { get; set; }
    }

    public class TypeDefinition
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string InternalName { get; set; }
        public string ParentId { get; set; }
    }

    public class Catalogue
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class CatalogueValue
    {
        public Catalogue Catalogue { get; set; }
        public List<FieldValue> FieldValues { get; set; }
    }

    public class FieldValue
    {
        public FieldView Field { get; set; }
        public List<ValueAndType> Values { get; set; }
    }

    public class ValueAndType
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class UpdateCatalogueFields
    {
        public string Id { get; set; }
        public List<FieldValues> Fields { get; set; }
    }

    public class FieldValues
    {
        public string Id { get; set; }
        public List<ValueAndType> Values { get; set; }
    }

    public class FieldView
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public ObjectDefinition Definition { get; set; }
    }

    public class OperatorDefinition
    {
        public string Id { get; set; }
        public string Label { get; set; }
    }

    public class ObjectDefinition
    {
        public string Id { get; set; }
    }

    public class PageRange
    {
        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
    }

    public class GetCatalogueOptions
    {
        public string[] Expand { get; set; }
    }

    public class GetDocumentOptions
    {
        public string[] Expand { get; set; }
    }

    public class ListTypeDefinitionsOptions
    {
        public string[] Category { get; set; }
        public bool RootTypesOnly { get; set; }
    }

    public class ListFieldDefinitionsOptions
    {
        public string Name { get; set; }
        public bool Searchable { get; set; }
        public string[] Expand { get; set; }
    }

    public class ListSearchOperatorsOptions
    {
        public string TypeId { get; set; }
    }

    public class AdvancedSearchRequest
    {
        public string Conjunction { get; set; }
        public List<ObjectDefinition> Definitions { get; set; }
        public List<string> Expand { get; set; }
        public string Search { get; set; }
        public bool SearchContent { get; set; }
        public bool SearchMetadata { get; set; }
        public Filter Filter { get; set; }
        public int MaxResults { get; set; }
    }

    public class AdvancedSearchResponse
    {
        public List<AdvancedSearchHit> Hits { get; set; }
    }

    public class AdvancedSearchHit
    {
        public Document Result { get; set; }
    }

    public class Filter
    {
        public IExpression Expression { get; set; }
    }

    /// <summary>A node of a search filter; each is sent as JSON with its own members.</summary>
    public interface IExpression
    {
    }

    public class ConjunctionExpression : IExpression
    {
        public string Conjunction { get; set; }
        public List<IExpression> Expressions { get; set; }
    }

    public class GroupingExpression : IExpression
    {
        public IExpression Expression { get; set; }
    }

    public class ConditionExpression : IExpression
    {
        public ExpressionField Field { get; set; }
        public Operator Operator { get; set; }
        public ExpressionValue Value { get; set; }
    }

    public class ExpressionField
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class Operator
    {
        public string Id { get; set; }
        public string Label { get; set; }
    }

    public class ExpressionValue
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }
}

namespace PriraTor.ObjectiveEcmApi.Extensions
{
    public static class FieldExtensions
    {
        public static string GetName(this FieldView field) => field.Name;
    }
}
