using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace CommonRegister.Models
{
    /// <summary>
    /// Base of the bindable models: raises PropertyChanged by name, or by a lambda naming the
    /// property, as in OnPropertyChanged(p => Name).
    /// </summary>
    public class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged<T>(Expression<Func<object, T>> property)
        {
            OnPropertyChanged(((MemberExpression)property.Body).Member.Name);
        }
    }
}
