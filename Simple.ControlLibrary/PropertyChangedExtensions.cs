using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Simple.ControlLibrary
{
    /// <summary>Raising <see cref="INotifyPropertyChanged.PropertyChanged"/> without naming a property in a string.</summary>
    public static class PropertyChangedExtensions
    {
        /// <summary>
        /// Raises the event for the property in <paramref name="property"/>, such as
        /// <c>() => Name</c>; the sender is the object the property is read from.
        /// </summary>
        public static void Notify<T>(this PropertyChangedEventHandler handler, Expression<Func<T>> property)
        {
            if (handler == null) return;
            var member = property.Body as MemberExpression
                ?? throw new ArgumentException("The expression must read a property, as in () => Name.", nameof(property));
            // Inside an instance member the property is read from a constant: the instance itself.
            handler((member.Expression as ConstantExpression)?.Value, new PropertyChangedEventArgs(member.Member.Name));
        }
    }
}
