/*
 * Holds a named query variable whose string Value is substituted into import queries and can be
 * moved by a relative time offset before and after each search, within optional Minimum and
 * Maximum bounds. Only Date and DateTime variables are shifted; variables of any other type keep
 * their Value as it is.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Import
{
    [DataContract]
    public class SearchVariable
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ValueTypes ValueType { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public string Minimum { get; set; }

        [DataMember]
        public string Maximum { get; set; }

        [DataMember]
        public string BeforeSearchModifier { get; set; }

        [DataMember]
        public string AfterSearchModifier { get; set; }

        [DataMember]
        public bool SaveOnCompletion { get; set; }

        /// <summary>
        /// Value, Minimum and Maximum must all be in the format that matches ValueType. Otherwise
        /// ParseExact throws a FormatException, and that error reaches the search caller.
        /// </summary>
        const string DATE_FORMAT = "yyyy-MM-dd";

        const string DATE_TIME_FORMAT = "yyyy-MM-ddTHH:mm:sszzz";

        public void ApplyModifier(IContext context, ModifierTypes type)
        {
            switch (type)
            {
            // Other modifier types fall through the switch and change nothing.
            case ModifierTypes.BeforeSearch:    ApplyModifierToValue(context, BeforeSearchModifier); break;
            case ModifierTypes.AfterSearch:     ApplyModifierToValue(context, AfterSearchModifier); break;
            }
        }

        private void ApplyModifierToValue(IContext context, string modifier)
        {
            if (!string.IsNullOrEmpty(modifier))
            {
                switch (ValueType)
                {
                case ValueTypes.Date:           ApplyDateModifier(context, modifier, DATE_FORMAT); break;
                case ValueTypes.DateTime:       ApplyDateModifier(context, modifier, DATE_TIME_FORMAT); break;
                default:
                    return;
                }
            }
        }

        private void ApplyDateModifier(IContext context, string modifier, string date_format)
        {
            // The modifier is a sign followed by optional day, hour and minute parts, in that
            // order. It is anchored only at the start, so trailing text is ignored. For example,
            // "-1D12H" subtracts 1.5 days, "+2H1D" applies only "+2H", and "1D" without a sign
            // does not match, so nothing changes.
            var match = Regex.Match(modifier, @"^(?<sign>[+-])((?<days>\d+)D)?((?<hours>\d+)H)?((?<minutes>\d+)M)?");
            if (match.Success)
            {
                var operator_value = match.Groups["sign"].Value;

                var diff = new TimeSpan();

                if (match.Groups["days"].Success)
                {
                    var days = int.Parse(match.Groups["days"].Value);
                    diff = diff.Add(TimeSpan.FromDays(days));
                }

                if (match.Groups["hours"].Success)
                {
                    var hours = int.Parse(match.Groups["hours"].Value);
                    diff = diff.Add(TimeSpan.FromHours(hours));
                }

                if (match.Groups["minutes"].Success)
                {
                    var minutes = int.Parse(match.Groups["minutes"].Value);
                    diff = diff.Add(TimeSpan.FromMinutes(minutes));
                }

                var date_time = DateTime.ParseExact(Value, date_format, CultureInfo.InvariantCulture);

                switch (operator_value)
                {
                case "+":
                    context.LogDebugMessage(LogLevel.Trace, string.Format("Adding timespan '{0}' to variable '{1}'", diff, Name));
                    date_time = date_time.Add(diff);
                    break;

                case "-":
                    context.LogDebugMessage(LogLevel.Trace, string.Format("Subtracting timespan '{0}' to variable '{1}'", diff, Name));
                    date_time = date_time.Subtract(diff);
                    break;
                }

                // Bounds may contain placeholders and are resolved on each call. A new value that
                // falls outside a bound is discarded, not clamped, and the old Value is kept. For
                // example, a value already at the minimum with "-1D" stays where it is.
                if (!string.IsNullOrEmpty(Minimum))
                {
                    var min_date = DateTime.ParseExact(context.ReplacePlaceholders(Minimum.NonNull()), date_format, CultureInfo.InvariantCulture);
                    if (date_time < min_date)
                    {
                        context.LogDebugMessage(LogLevel.Trace, "Cannot apply new value '" + date_time.ToString(date_format) + "', it is less than the minimum value '" + Minimum + "'");
                        return;
                    }
                }

                if (!string.IsNullOrEmpty(Maximum))
                {
                    var max_date = DateTime.ParseExact(context.ReplacePlaceholders(Maximum.NonNull()), date_format, CultureInfo.InvariantCulture);
                    if (date_time > max_date)
                    {
                        context.LogDebugMessage(LogLevel.Trace, "Cannot apply new value '" + date_time.ToString(date_format) + "', it is greater than the maximum value '" + Maximum + "'");
                        return;
                    }
                }

                // A bare sign such as "+" still matches with a zero span, so Value is rewritten in
                // this format unchanged.
                Value = date_time.ToString(date_format, CultureInfo.InvariantCulture);
                context.LogDebugMessage(LogLevel.Debug, "Variable '" + Name + "' = '" + Value + "'");
            }
        }

        /// <summary>
        /// All members are strings, an enum or a bool, so the shallow copy can be changed without
        /// affecting the source.
        /// </summary>
        public SearchVariable Clone()
        {
            return (SearchVariable)MemberwiseClone();
        }
    }
}
