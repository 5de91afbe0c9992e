// Stand-in for the expression language's base of functions: checks and converts arguments.
using SELVANO.VelveTo.WebServicesExtensions;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SELVANO.VelveTo.ExpressionLanguage
{
    public abstract class ExpressionFunctionBase
    {
        protected IFunctionArguments args;
        protected IContextManager context;
        protected IDictionary<string, object> contextArguments;

        /// <summary>
        /// A negative maxArgs allows any number of arguments.
        /// </summary>
        public ExpressionFunctionBase(IFunctionArguments args, IContextManager context, IDictionary<string, object> contextArguments, int minArgs, int maxArgs)
        {
            if (args.count() < minArgs || (maxArgs >= 0 && args.count() > maxArgs))
                throw new Exception("Function " + GetType().Name + " takes " + (minArgs == maxArgs ? "" + minArgs : minArgs + " to " + (maxArgs < 0 ? "any" : "" + maxArgs)) + " arguments, not " + args.count());
            this.args = args;
            this.context = context;
            this.contextArguments = contextArguments;
        }

        public abstract object evaluate();

        private T convert<T>(object value, int index, bool allowNull, bool allowEmpty)
        {
            if (value == null && !allowNull)
                throw new Exception("Argument " + (index + 1) + " of function " + GetType().Name + " must not be null");
            if (value is string && (string)value == "" && !allowEmpty)
                throw new Exception("Argument " + (index + 1) + " of function " + GetType().Name + " must not be empty");
            if (value == null || value is T)
                return (T)value;
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        protected T getMandatoryParameter<T>(int index, bool allowNull = false, bool allowEmpty = false)
        {
            return convert<T>(args.evaluate(index), index, allowNull, allowEmpty);
        }

        protected T[] getMandatoryArrayParameter<T>(int index, bool allowNullItems = false, bool allowEmptyItems = false)
        {
            object value = args.evaluate(index);
            if (value == null)
                return null;
            if (!(value is DataArray))
                throw new Exception("Argument " + (index + 1) + " of function " + GetType().Name + " must be an array");
            DataArray array = (DataArray)value;
            T[] items = new T[array.count()];
            for (int i = 0; i < items.Length; i++)
                items[i] = convert<T>(array.getItem(i), index, allowNullItems, allowEmptyItems);
            return items;
        }
    }
}
