using System.Linq.Expressions;

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// Reading member names from lambdas such as <c>() =&gt; Text</c> or <c>c =&gt; c.Text</c>.
    /// </summary>
    public static class ExpressionExtension
    {
        /// <summary>
        /// The name of the property (or field) the lambda's body reads; a boxing conversion around
        /// it is looked through.
        /// </summary>
        public static string ExtractPropertyName(this LambdaExpression expression)
        {
            Expression body = expression.Body;
            UnaryExpression unary = body as UnaryExpression;
            if (unary != null && unary.NodeType == ExpressionType.Convert)
            {
                body = unary.Operand;
            }
            return ((MemberExpression)body).Member.Name;
        }
    }
}
