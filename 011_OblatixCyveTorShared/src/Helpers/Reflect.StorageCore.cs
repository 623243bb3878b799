using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static class Reflect<T>
    {
        /// <summary>
        /// The property an expression such as x => x.Name reads; value-type properties come
        /// wrapped in a conversion to object, which is looked through.
        /// </summary>
        public static PropertyInfo GetProperty(Expression<Func<T, object>> expression)
        {
            var body = expression.Body is UnaryExpression unary && unary.NodeType == ExpressionType.Convert ? unary.Operand : expression.Body;
            if (body is MemberExpression member && member.Member is PropertyInfo property)
                return property;
            throw new ArgumentException($"Expression '{expression}' does not read a property.", nameof(expression));
        }
    }
}
