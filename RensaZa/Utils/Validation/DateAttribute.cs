/*
 * Validation attribute that checks a DateTime against the current clock according to
 * DateValidation, which defaults to Today.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace RensaZa.Utils.Validation
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field| AttributeTargets.Parameter)]
    public class DateAttribute : ValidationAttribute
    {
        public DateValidation DateValidation { get; set; } = DateValidation.Today;
     
        public override bool IsValid(object value)
        {
            // Null and any non-DateTime value fail.
            if (value is not DateTime time)
                return false;
            // Comparisons read DateTime.Now at validation time and ignore Kind; Today compares
            // only the date part.
            return DateValidation switch
            {
                DateValidation.Future => time > DateTime.Now,
                DateValidation.FutureOrNow => time >= DateTime.Now,
                DateValidation.Past => time < DateTime.Now,
                DateValidation.PastOrNow => time <= DateTime.Now,
                DateValidation.Today => time.Date == DateTime.Today,
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
