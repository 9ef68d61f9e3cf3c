namespace Alvario.Infrastructure;

using System;
using System.ComponentModel;
using System.Linq.Expressions;

/// <summary>
/// Base of the view models: raises PropertyChanged by name or by a property expression.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void RaisePropertyChanged(string propertyName)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
    {
        this.RaisePropertyChanged(((MemberExpression)propertyExpression.Body).Member.Name);
    }
}
