using System;
using System.Linq.Expressions;

namespace SharedUtils
{
    internal static class ReflectionHelpers
    {
        /// <summary>
        /// The name of the member read in the expression, e.g. () => X gives "X".
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T>> expression)
        {
            return ((MemberExpression)expression.Body).Member.Name;
        }
    }
}
