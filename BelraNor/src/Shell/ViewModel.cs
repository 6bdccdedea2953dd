/*
 * Base class that raises PropertyChanged from a lambda naming the property rather than from a
 * string. GetPropertyName reads the name from the expression tree, so OnPropertyChanged(() =>
 * Title) raises "Title".
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace BelraNor.Shell
{
    public class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            // With no subscribers the expression is never parsed, so an invalid expression only
            // throws once something is listening.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(GetPropertyName(propertyExpression)));
            }
        }

        /// <summary>
        /// Accepts only an instance property access. A null expression, a body that is not a member
        /// access (such as a method call), a field, or a static property each throw.
        /// </summary>
        static string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
            {
                throw new ArgumentNullException("propertyExpression");
            }

            var memberExpression = propertyExpression.Body as MemberExpression;
            if (memberExpression == null)
            {
                throw new ArgumentException("The expression is not a member access expression.", "propertyExpression");
            }

            var property = memberExpression.Member as PropertyInfo;
            if (property == null)
            {
                throw new ArgumentException("The member access expression does not access a property.", "propertyExpression");
            }
            if (property.GetGetMethod(true).IsStatic)
            {
                throw new ArgumentException("The referenced property is a static property.", "propertyExpression");
            }

            return memberExpression.Member.Name;
        }
        public ViewModel()
        {
        }
    }
}
