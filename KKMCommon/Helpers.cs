using System;
using System.Reflection;

namespace KKMCommon
{
    public static class Helpers
    {
        /// <summary>
        /// Rounds money to kopecks, a midpoint away from zero (0.005 gives 0.01).
        /// </summary>
        public static decimal RoundMoney(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns the value of the StringValue attribute on an enum member, or null.
        /// </summary>
        public static string GetStringValue(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttribute<StringValueAttribute>();
            return attribute?.Value;
        }
    }

    /// <summary>
    /// Gives an enum member a string value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public string Value { get; }

        public StringValueAttribute(string value)
        {
            Value = value;
        }
    }
}
