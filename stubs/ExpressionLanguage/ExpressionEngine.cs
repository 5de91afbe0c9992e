// Stand-in for the host's expression language SELVANO.VelveTo.ExpressionLanguage: parsing and
// evaluating are handed on to NCalc, whose syntax the language shares.
using NCalc;
using NCalc.Handlers;
using SELVANO.VelveTo.WebServicesExtensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SELVANO.VelveTo.ExpressionLanguage
{
    public interface IExpression
    {
    }

    public interface IFunctionArguments
    {
        int count();
        object evaluate(int index);
    }

    public class ExpressionEngine
    {
        public const string FUNCTIONS_NAMESPACE = "SELVANO.VelveTo.ExpressionLanguage.Functions";
        public const string APPLICATION_FUNCTIONS_NAMESPACE_SETTING = "applicationexpressionfunctionsnamespace";

        private IContextManager context;

        private class ParsedExpression : IExpression
        {
            public string text;
        }

        private class FunctionArguments : IFunctionArguments
        {
            public FunctionData data;
            public int count() { return data.Count; }
            public object evaluate(int index) { return data.Evaluate(index); }
        }

        public ExpressionEngine(IContextManager context)
        {
            this.context = context;
        }

        private static Expression create(string text)
        {
            Expression expression = new Expression(text, CultureInfo.InvariantCulture);
            // + joins text when either side is text
            expression.EvaluateBinary += args =>
            {
                if (args.BinaryExpression.Type != BinaryExpressionType.Plus)
                    return;
                object left = args.LeftValue(), right = args.RightValue();
                if (left is string || right is string)
                    args.Result = Convert.ToString(left, CultureInfo.InvariantCulture) + Convert.ToString(right, CultureInfo.InvariantCulture);
            };
            return expression;
        }

        /// <summary>
        /// Reports a syntax error when the expression is read.
        /// </summary>
        public IExpression convertToExpression(string expression)
        {
            Expression parsed = create(expression);
            if (parsed.HasErrors())
                throw new Exception("Syntax error in expression \"" + expression + "\": " + parsed.Error.Message);
            return new ParsedExpression() { text = expression };
        }

        public object evaluateExpression(IExpression expression, IDictionary<string, object> variables)
        {
            return evaluateExpression<object>(((ParsedExpression)expression).text, variables);
        }

        public T evaluateExpression<T>(string expression, IDictionary<string, object> variables)
        {
            Expression evaluated = create(expression);
            if (variables != null)
                foreach (var variable in variables)
                    evaluated.Parameters[variable.Key] = variable.Value;
            evaluated.EvaluateFunction += (name, args) =>
            {
                Type function = findFunction(name);
                if (function == null)
                    return;
                object result = ((ExpressionFunctionBase)Activator.CreateInstance(function, new FunctionArguments() { data = args.Parameters }, context, variables)).evaluate();
                // a function's bytes are the language's file value
                args.Result = result is byte[] ? new DataFile((byte[])result) : result;
            };
            object value = evaluated.Evaluate();
            if (value == null || value is T)
                return (T)value;
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        private Type findFunction(string name)
        {
            string applicationNamespace;
            context.getApplicationSettings().TryGetValue(APPLICATION_FUNCTIONS_NAMESPACE_SETTING, out applicationNamespace);
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => a.GetExportedTypes())
                .FirstOrDefault(t => (t.Namespace == FUNCTIONS_NAMESPACE || t.Namespace == applicationNamespace) && t.IsSubclassOf(typeof(ExpressionFunctionBase)) && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
