/*
 * Implements INotifyDataErrorInfo by keeping a list of error messages per property name. A derived
 * setter calls Validate with a rule: the property's old errors are dropped, and the rule's
 * messages are stored if there are any. HasErrors, ErrorsChanged and the Errors indexer are then
 * all notified. Errors lets a binding show one property's messages joined by newlines, for example
 * "Required\nToo short".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Eureka.ViewModels
{
	public class Errors : INotifyPropertyChanged
	{
		private readonly Func<string, IEnumerable> _getErrors;

		public event PropertyChangedEventHandler PropertyChanged;

		public Errors(Func<string, IEnumerable> getErrors) => _getErrors = getErrors;

		public string this[string propertyName] => string.Join(
			"\n",
			_getErrors(propertyName) as IEnumerable<string>);

		public void OnPropertyChanged([CallerMemberName] string propertyName = "")
		{
			// Raises the Item[name] form that indexer bindings listen for, so a binding to
			// Errors[name] refreshes.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs($"Item[{propertyName}]"));
		}
	}

	// Documentation: https://docs.microsoft.com/en-us/xamarin/xamarin-forms/enterprise-application-patterns/validation-ui
	public abstract class ValidatableViewModel : BaseViewModel, INotifyDataErrorInfo
	{
		/// <summary>
		/// Only properties with at least one message keep an entry.
		/// </summary>
		private readonly Dictionary<string, List<string>> _errorsByProperty =
			new Dictionary<string, List<string>>();

		protected ValidatableViewModel()
		{
			Errors = new Errors(GetErrors);
		}

		public bool HasErrors => _errorsByProperty.Any(x => x.Value?.Any() == true);
		public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
		public Errors Errors { get; }

		public IEnumerable GetErrors(string propertyName)
		{
			if (string.IsNullOrWhiteSpace(propertyName))
			{
				return _errorsByProperty.SelectMany(x => x.Value);
			}

			if (_errorsByProperty.ContainsKey(propertyName) && _errorsByProperty[propertyName].Any())
			{
				return _errorsByProperty[propertyName];
			}

			return Enumerable.Empty<string>();
		}

		protected virtual void OnErrorsChanged(DataErrorsChangedEventArgs args)
		{
			ErrorsChanged?.Invoke(this, args);
		}

		protected void Validate(Func<IEnumerable<string>> rule, [CallerMemberName] string propertyName = "")
		{
			// A blank name does nothing, so no entry, event or notice is produced.
			if (string.IsNullOrWhiteSpace(propertyName))
			{
				return;
			}

			if (_errorsByProperty.ContainsKey(propertyName))
			{
				_errorsByProperty.Remove(propertyName);
			}

			var errors = rule();

			if (errors?.Any() == true)
			{
				_errorsByProperty.Add(propertyName, new List<string>(errors));
			}

			OnPropertyChanged(nameof(HasErrors));
			OnErrorsChanged(new DataErrorsChangedEventArgs(propertyName));
			Errors.OnPropertyChanged(propertyName);
		}
	}
}
