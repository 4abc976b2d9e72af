using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanriRen.WindowsDesktop.App.ViewModels;

/// <summary>
/// Represents a manager that tracks and raise errors for a specific data object.
/// </summary>
public sealed class DataErrorsManager : ObservableObject, INotifyDataErrorInfo
{
    /// <summary>
    /// A key can map to an empty set when AddErrors received no messages, so the dictionary count
    /// alone does not mean errors exist.
    /// </summary>
    private readonly IDictionary<string, ISet<string>> _propertyErrors;
    private readonly object _owner;

    /// <summary>
    /// Occurs when the validation errors have changed for a property or for the entire entity.
    /// </summary>
    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// Gets a value indicating if one or more property errors are present.
    /// </summary>
    public bool HasErrors
    {
        // Checks set counts rather than keys, because of possible empty sets.
        get
        {
            foreach (var propertyErrors in _propertyErrors.Values)
            {
                if (propertyErrors.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DataErrorsManager"/> class.
    /// </summary>
    /// <param name="owner">The object that owns the errors, used in <see cref="ErrorsChanged"/> event.</param>
    public DataErrorsManager(object owner)
    {
        _propertyErrors = new Dictionary<string, ISet<string>>();
        _owner = owner;
    }

    /// <inheritdoc/>
    public IEnumerable GetErrors(string propertyName)
    {
        // Only null returns errors for all properties, flattened. An empty string is looked up as
        // a normal key.
        if (propertyName == null)
        {
            return _propertyErrors.Values.SelectMany(x => x);
        }

        if (_propertyErrors.TryGetValue(propertyName, out var errors))
        {
            // Returns the live set, not a copy, so later AddErrors calls change what a holder
            // enumerates.
            return errors;
        }

        return Enumerable.Empty<string>();
    }

    /// <summary>
    /// Clears all property errors.
    /// </summary>
    public void ClearErrors()
    {
        // Keys are copied before clearing so that ErrorsChanged can be raised for each one, and
        // handlers then see the cleared state.
        var properties = _propertyErrors.Keys.ToArray();
        _propertyErrors.Clear();

        foreach (var property in properties)
        {
            RaiseErrorsChanged(property);
        }

        OnPropertyChanged(nameof(HasErrors));
    }

    /// <summary>
    /// Removes errors for a property.
    /// </summary>
    /// <param name="propertyName">The property to remove the errors for.</param>
    public void RemoveErrors(string propertyName)
    {
        // Removing a property that has no entry does nothing, but the events are still raised.
        _propertyErrors.Remove(propertyName);
        RaiseErrorsChanged(propertyName);
        OnPropertyChanged(nameof(HasErrors));
    }

    /// <summary>
    /// Adds an error for a property.
    /// </summary>
    /// <param name="propertyName">The property to add the error for.</param>
    /// <param name="newError">The new error.</param>
    public void AddError(string propertyName, string newError) => AddErrors(propertyName, new[] { newError });

    /// <summary>
    /// Adds errors for a property.
    /// </summary>
    /// <param name="propertyName">The property to add the errors for.</param>
    /// <param name="newErrors">The new errors.</param>
    public void AddErrors(string propertyName, IEnumerable<string> newErrors)
    {
        if (!_propertyErrors.TryGetValue(propertyName, out var errors))
        {
            // A HashSet stores each message once, so duplicates are dropped.
            _propertyErrors.Add(propertyName, errors = new HashSet<string>());
        }

        foreach (var newError in newErrors)
        {
            errors.Add(newError);
        }

        // Raised even when every message was already present.
        RaiseErrorsChanged(propertyName);
        OnPropertyChanged(nameof(HasErrors));
    }

    /// <summary>
    /// Raise the <see cref="ErrorsChanged"/> event for the specified property.
    /// </summary>
    /// <param name="propertyName">The name of the properrty to raise the property changed event for.</param>
    private void RaiseErrorsChanged(string propertyName)
    {
        // The sender is the owner, not this manager, so bindings attribute the errors to the
        // owning object.
        ErrorsChanged?.Invoke(_owner, new DataErrorsChangedEventArgs(propertyName));
    }
}
