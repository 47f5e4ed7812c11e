using System.ComponentModel.DataAnnotations;    

namespace Jalnovel.WPF.Core.Validation
{
    public class RequiredIfAttribute : RequiredAttribute
    {
        private string PropertyName { get; set; }

        private object DesiredValue { get; set; }

        public RequiredIfAttribute(string propertyName, object desiredvalue)
        {
            this.PropertyName = propertyName;
            this.DesiredValue = desiredvalue;
        }

        protected override ValidationResult IsValid(object value, ValidationContext context)
        {
            var instance = context.ObjectInstance;
            var type = instance.GetType();

            // Both sides are compared as strings, so an enum property matches either its enum
            // value or its name. A missing property throws here; a null value never matches.
            if (type.GetProperty(PropertyName).GetValue(instance, null)?.ToString() == DesiredValue.ToString())
                return base.IsValid(value, context);

            // When the other property does not hold the desired value, the field is optional.
            return ValidationResult.Success;
        }
    }
}
