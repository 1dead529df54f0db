/*
 * Validation attribute that passes when a string contains Value, or when it does not if Invert is
 * set.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace RensaZa.Utils.Validation
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field| AttributeTargets.Parameter)]
    public class ContainsAttribute:ValidationAttribute
    {
        public bool Invert { get; set; }
        public string Value { get; set; }
        public StringComparison StringComparison { get; set; } = StringComparison.InvariantCultureIgnoreCase;
        public override bool IsValid(object value)
        {
            // A non-string value, including null, or an unset Value always fails, whichever way
            // Invert is set.
            if(value is not string text || Value == null)
                return false;
            return (text.IndexOf(Value, StringComparison) > -1) != Invert;
        }
    }
}
