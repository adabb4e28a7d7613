// Stand-in for the WinRTAdAdapter component, which wraps a Windows Runtime object in an IDispatch
// object so that a WebView2 page's scripts can call its methods by name. Here the wrapper
// finds the method by reflection, by name and number of arguments.
using System;
using System.Linq;
using System.Reflection;

namespace WinRTAdAdapter
{
    public sealed class DispatchAdapter
    {
        public object WrapObject(object obj, DispatchAdapter adapter)
        {
            return new DispatchObject(obj ?? throw new ArgumentNullException(nameof(obj)));
        }
    }

    /// <summary>What a page's script holds: calls go to the wrapped object's public methods.</summary>
    public sealed class DispatchObject
    {
        private readonly object _target;

        internal DispatchObject(object target) => _target = target;

        /// <summary>Calls the wrapped object's public instance method of that name taking that many arguments.</summary>
        public object Invoke(string method, params object[] args)
        {
            args = args ?? Array.Empty<object>();
            var candidates = _target.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == method && m.GetParameters().Length == args.Length)
                .ToArray();
            if (candidates.Length == 0)
                throw new MissingMethodException(_target.GetType().Name, method);

            var chosen = candidates.FirstOrDefault(m => Accepts(m, args)) ?? candidates[0];
            var parameters = chosen.GetParameters();
            var converted = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
                converted[i] = Convert(args[i], parameters[i].ParameterType);

            try
            {
                return chosen.Invoke(_target, converted);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
        }

        private static bool Accepts(MethodInfo method, object[] args)
        {
            var parameters = method.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                var type = parameters[i].ParameterType;
                if (args[i] == null ? type.IsValueType : !type.IsInstanceOfType(args[i]))
                    return false;
            }
            return true;
        }

        // Script values arrive loosely typed, as through IDispatch: numbers, strings and booleans are converted.
        private static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
