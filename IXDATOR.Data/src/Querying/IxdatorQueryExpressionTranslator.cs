/*
 * Turns LINQ lambdas into query text. Where renders the body as a predicate and also keeps the
 * whole lambda as text, while Sort and GroupBy hand the rendered body to
 * IxdatorQueryParser.SimpleMember. Predicate walks the tree recursively: member chains rooted at
 * the lambda's parameter become dotted paths, and other values, such as captured locals, are
 * evaluated now and written as literals by Value. MethodCall, MethodArgument and LambdaText call
 * back into Predicate for nested parts.
 */
using System.Globalization;
using System.Linq.Expressions;

namespace IXDATOR.Data.Querying;
/// <summary>
/// Mechanical LINQ expression adapter that renders expression trees as query text.
/// It must not rank candidates or perform semantic inference.
/// </summary>
static class IxdatorQueryExpressionTranslator
{
    public static QueryOp Where(LambdaExpression lambda)
    {
        // An unnamed parameter is written as x, the same fallback MemberAccess uses, so paths and
        // parameter names agree.
        return new WhereOp(lambda.Parameters[0].Name ?? "x", Predicate(lambda.Body), LambdaText(lambda));
    }

    public static QueryOp Sort(string methodName, LambdaExpression lambda)
    {
        // Any method name ending in Descending, e.g. OrderByDescending, sorts descending; every
        // other name sorts ascending.
        var direction = methodName.EndsWith("Descending", StringComparison.Ordinal) ? Dir.Descending : Dir.Ascending;
        return new SortOp(lambda.Parameters[0].Name ?? "x", SimpleMember(lambda), direction);
    }

    public static QueryOp GroupBy(LambdaExpression lambda)
    {
        return new GroupByOp(lambda.Parameters[0].Name ?? "x", SimpleMember(lambda));
    }

    private static string LambdaText(LambdaExpression lambda)
    {
        // Example: p => p.Age > 3 renders as "p => p.Age > 3".
        return string.Join(", ", lambda.Parameters.Select(x => x.Name)) + " => " + Predicate(lambda.Body);
    }

    private static string SimpleMember(LambdaExpression lambda)
    {
        return IxdatorQueryParser.SimpleMember(lambda.Parameters[0].Name ?? "x", Predicate(lambda.Body));
    }

    private static string Predicate(Expression expression)
    {
        switch (expression)
        {
            // Binary nodes render as left, operator and right separated by spaces, with no
            // parentheses added; operators missing from BinaryOperator throw
            // NotSupportedException.
            case BinaryExpression binary:
                string left = Predicate(binary.Left);
                string op = BinaryOperator(binary.NodeType);
                string right = Predicate(binary.Right);
                return left + " " + op + " " + right;
            case MemberExpression member when MemberAccess(member) is { } path:
                return path;
            // A member chain not rooted in the parameter, such as a captured local, is evaluated
            // and written as its value.
            case MemberExpression member:
                return Value(Evaluate(member));
            case ConstantExpression constant:
                return Value(constant.Value);
            case MethodCallExpression call:
                return MethodCall(call);
            case UnaryExpression unary when unary.NodeType == ExpressionType.Not:
                return "!" + Predicate(unary.Operand);
            // Other unary nodes, such as conversions, are dropped and only their operand is
            // rendered.
            case UnaryExpression unary:
                return Predicate(unary.Operand);
            default:
                return Value(Evaluate(expression));
        }
    }

    private static string MethodCall(MethodCallExpression call)
    {
        // Static calls named Any or Contains are written in extension form: Enumerable.Any(p.Tags,
        // t => t == 1) becomes p.Tags.Any(t => t == 1).
        if (call.Object is null && call.Arguments.Count > 0 && IsLinqExtensionMethod(call.Method.Name))
        {
            string target = Predicate(call.Arguments[0]);
            string[] extensionArguments = call.Arguments
                .Skip(1)
                .Select(MethodArgument)
                .ToArray();
            return target + "." + call.Method.Name + "(" + string.Join(", ", extensionArguments) + ")";
        }

        // Instance calls render as target.Name(args); other static calls as Name(args), without
        // their declaring type.
        string[] arguments = call.Arguments.Select(MethodArgument).ToArray();
        if (call.Object is not null)
            return Predicate(call.Object) + "." + call.Method.Name + "(" + string.Join(", ", arguments) + ")";
        return call.Method.Name + "(" + string.Join(", ", arguments) + ")";
    }

    private static string MethodArgument(Expression expression)
    {
        // Lambdas passed to Queryable methods arrive wrapped in a Quote node; it is removed so
        // they render as lambda text.
        if (expression is UnaryExpression { NodeType: ExpressionType.Quote } quote)
            expression = quote.Operand;
        if (expression is LambdaExpression lambda)
            return LambdaText(lambda);
        return Predicate(expression);
    }

    private static bool IsLinqExtensionMethod(string name)
    {
        return name == "Any" || name == "Contains";
    }

    /// <summary>The member's path from the lambda's parameter, or null when the chain ends elsewhere (a captured value).</summary>
    private static string? MemberAccess(MemberExpression member)
    {
        // The chain is walked from the outermost member inward, so the stack reverses it:
        // p.Address.City pushes City, Address, then p.
        var parts = new Stack<string>();
        Expression? current = member;
        while (current is MemberExpression nested)
        {
            parts.Push(nested.Member.Name);
            current = nested.Expression;
        }

        // A chain ending in a constant (a closure) or in a static member's null expression yields
        // null.
        if (current is not ParameterExpression parameter)
            return null;
        parts.Push(parameter.Name ?? "x");
        return string.Join(".", parts);
    }

    private static string BinaryOperator(ExpressionType nodeType)
    {
        return nodeType switch
        {
            ExpressionType.Equal => "==",
            ExpressionType.NotEqual => "!=",
            ExpressionType.GreaterThan => ">",
            ExpressionType.GreaterThanOrEqual => ">=",
            ExpressionType.LessThan => "<",
            ExpressionType.LessThanOrEqual => "<=",
            ExpressionType.AndAlso => "&&",
            ExpressionType.OrElse => "||",
            _ => throw new NotSupportedException("Unsupported binary operator: " + nodeType)
        };
    }

    private static object? Evaluate(Expression expression)
    {
        if (expression is ConstantExpression constant)
            return constant.Value;
        var lambda = Expression.Lambda<Func<object?>>(Expression.Convert(expression, typeof(object)));
        return lambda.Compile().Invoke();
    }

    private static string Value(object? value)
    {
        // Strings get backslashes escaped before quotes, so the escapes added for quotes are not
        // doubled; DateTime is converted to UTC and written in round-trip O format inside
        // date(...); enums are quoted by name; decimal, float and double use the invariant
        // culture.
        return value switch
        {
            null => "null",
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            bool b => BoolText(b),
            Guid guid => guid.ToString(),
            DateTime dt => "date(\"" + dt.ToUniversalTime().ToString("O") + "\")",
            ITransactionObject obj => "obj(" + obj.ObjId + ")",
            Enum e => "\"" + e + "\"",
            decimal d => d.ToString(CultureInfo.InvariantCulture),
            float f => f.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            _ => FallbackText(value)
        };
    }

    private static string FallbackText(object value)
    {
        // Other values, such as int or long, are written with the invariant culture too.
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "null";
    }

    private static string BoolText(bool value)
    {
        if (value)
            return "true";
        return "false";
    }
}
