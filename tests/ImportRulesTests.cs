/*
 * Runs without a server and checks how search variables apply date modifiers, including bounds and
 * the current culture, and how catalogue-field text is parsed into grouped updates or rejected.
 */
using System.Globalization;
using PriraTor.Connectors.ObjectiveWebTalkPlus.Import;
using PriraTor.Connectors.Sdk.Host;
using Xunit;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Tests
{
    public class ImportRulesTests
    {
        [Fact]
        public void DateModifierShiftsTheValue()
        {
            var variable = new SearchVariable { ValueType = ValueTypes.Date, Value = "2026-01-31", BeforeSearchModifier = "-1D", AfterSearchModifier = "+2D12H" };

            // "+2D12H" from 2026-01-31 gives 2026-02-02: the extra 12 hours do not reach the next
            // day, and the result keeps the date-only form.
            variable.ApplyModifier(new Context(), ModifierTypes.AfterSearch);
            Assert.Equal("2026-02-02", variable.Value);
            var culture = CultureInfo.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar by default, so this checks that parsing and
            // formatting do not depend on the current culture; "-1D" must yield 2026-02-01.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                variable.ApplyModifier(new Context(), ModifierTypes.BeforeSearch);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal("2026-02-01", variable.Value);
        }

        [Fact]
        public void ValueOutsideABoundKeepsTheOldValue()
        {
            var context = new Context();
            context.Placeholders["Limit"] = "2026-02-01";
            // Maximum resolves "<<Limit>>" from the context placeholders; 2026-02-02 would exceed
            // 2026-02-01, so the old value stays.
            var variable = new SearchVariable { ValueType = ValueTypes.Date, Value = "2026-01-31", AfterSearchModifier = "+2D", Maximum = "<<Limit>>" };

            variable.ApplyModifier(context, ModifierTypes.AfterSearch);

            Assert.Equal("2026-01-31", variable.Value);
        }

        [Fact]
        public void CatalogueFieldsAreGroupedByCatalogueIgnoringCase()
        {
            // The empty segment between "||" is skipped, and "Cat" and "cat" merge under the first
            // spelling.
            var result = CatalogueFieldsHelper.SplitCatalogueFields(new Context(), "Cat:a:1||cat:b:2|other:c:3");

            Assert.True(result.Success);
            Assert.Equal(new[] { "Cat", "other" }, result.CatalogueFields.ConvertAll(c => c.Id));
            Assert.Equal(new[] { "a", "b" }, result.CatalogueFields[0].Fields.ConvertAll(f => f.Id));
        }

        [Fact]
        public void OneBadPartFailsTheWholeInput()
        {
            var result = CatalogueFieldsHelper.SplitCatalogueFields(new Context(), "cat:a:1|cat:b:http://x");

            Assert.False(result.Success);
            Assert.Null(result.CatalogueFields);
            Assert.Contains("Part='cat:b:http://x'", result.ErrorMessage);
        }
    }
}
