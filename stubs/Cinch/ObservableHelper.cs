// Stand-in for Cinch's ObservableHelper: builds PropertyChangedEventArgs from a property lambda.
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Cinch
{
    public static class ObservableHelper
    {
        public static PropertyChangedEventArgs CreateArgs<T>(Expression<Func<T, object>> propertyExpression)
        {
            Expression body = propertyExpression.Body;
            if (body is UnaryExpression unary)
            {
                body = unary.Operand;
            }
            return new PropertyChangedEventArgs(((MemberExpression)body).Member.Name);
        }
    }
}
