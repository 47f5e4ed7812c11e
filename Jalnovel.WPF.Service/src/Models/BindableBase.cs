/*
 * Gives bindable models change notification and DataAnnotations validation for WPF binding. Errors
 * live in one dictionary keyed by property name: Validate rebuilds it for the whole object and
 * ValidateProperty for one property. Both raise ErrorsChanged for each property whose errors may
 * have changed, so bound controls refresh. HasErrors and GetErrors read the same dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Jalnovel.WPF.Service.Models
{
    /// <summary>
    /// Base for bindable models: raises property changes and keeps the errors of the
    /// DataAnnotations attributes on its properties.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        #region Fields

        /// <summary>
        /// Property name to its current errors; a result that names two members sits in both lists.
        /// </summary>
        private readonly Dictionary<string, List<ValidationResult>> errors = new Dictionary<string, List<ValidationResult>>();

        #endregion Fields

        #region Events

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Properties

        public bool HasErrors => this.errors.Values.Any(e => e.Count > 0);

        #endregion Properties

        #region Methods

        /// <summary>
        /// Every current error, of all properties.
        /// </summary>
        public IEnumerable<ValidationResult> GetErrors()
        {
            return this.errors.Values.SelectMany(e => e).ToList();
        }

        IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName)
        {
            // A null or empty name asks for object-level errors, answered here with every error;
            // an unknown name gets an empty sequence.
            return string.IsNullOrEmpty(propertyName)
                ? this.GetErrors()
                : this.errors.TryGetValue(propertyName, out var propertyErrors) ? propertyErrors : Enumerable.Empty<ValidationResult>();
        }

        /// <summary>
        /// Checks every property against its attributes and replaces all errors.
        /// </summary>
        public void Validate()
        {
            var results = new List<ValidationResult>();
            // The final true checks every attribute, not only Required, and failures go into
            // results without throwing.
            Validator.TryValidateObject(this, new ValidationContext(this), results, true);
            // Taken before clearing, so properties whose errors are now gone are notified too; old
            // keys {Name} and new errors on {Weight} give {Name, Weight}.
            var changed = this.errors.Keys.Union(results.SelectMany(r => r.MemberNames)).ToList();
            this.errors.Clear();
            foreach (var result in results)
            {
                // A result that names no member is stored under no key, so it appears in no list.
                foreach (var member in result.MemberNames)
                {
                    this.GetOrAddErrors(member).Add(result);
                }
            }

            changed.ForEach(this.RaiseErrorsChanged);
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Checks one property's new value against its attributes and replaces that property's
        /// errors.
        /// </summary>
        protected void ValidateProperty(string propertyName, object value)
        {
            var results = new List<ValidationResult>();
            // MemberName tells the validator which property's attributes to apply to value.
            Validator.TryValidateProperty(value, new ValidationContext(this) { MemberName = propertyName }, results);
            this.errors.Remove(propertyName);
            if (results.Count > 0)
            {
                this.GetOrAddErrors(propertyName).AddRange(results);
            }

            // Raised even when the property had no errors before and has none now.
            this.RaiseErrorsChanged(propertyName);
        }

        private List<ValidationResult> GetOrAddErrors(string propertyName)
        {
            if (!this.errors.TryGetValue(propertyName, out var propertyErrors))
            {
                propertyErrors = new List<ValidationResult>();
                this.errors[propertyName] = propertyErrors;
            }

            return propertyErrors;
        }

        private void RaiseErrorsChanged(string propertyName)
        {
            this.ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        #endregion Methods
    }
}
