using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace MisaTro.AntiMalware.Sciter
{
    /// <summary>
    /// Answers a page's `tqcall:Method?args=[…]` request: calls the public method of that name
    /// on the bridge object with the JSON array's values as its arguments and returns the
    /// method's string result ("" for a void method).
    /// </summary>
    public sealed class SciterBridgeDispatch
    {
        private readonly object _bridge;

        public SciterBridgeDispatch(object bridge) { _bridge = bridge; }

        public string Invoke(string method, string argsJson)
        {
            var args = string.IsNullOrWhiteSpace(argsJson) ? new object[0]
                : new JavaScriptSerializer().Deserialize<object[]>(argsJson) ?? new object[0];
            // The declared public methods only; among overloads the one taking exactly these
            // arguments wins, else one whose missing trailing parameters are optional.
            var target = _bridge.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase))
                .Where(m => m.GetParameters().Length >= args.Length && m.GetParameters().Skip(args.Length).All(p => p.IsOptional))
                .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            if (target == null) throw new MissingMethodException(_bridge.GetType().Name, method);

            var ps = target.GetParameters();
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                values[i] = i < args.Length ? Convert(args[i], ps[i].ParameterType) : ps[i].DefaultValue;
            var result = target.Invoke(_bridge, values);
            return result == null ? "" : result as string ?? System.Convert.ToString(result, CultureInfo.InvariantCulture);
        }

        private static object Convert(object value, Type type)
        {
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            // An object or array handed to a string parameter arrives as its JSON text.
            if (type == typeof(string) && !(value is string) && !(value is IConvertible))
                return new JavaScriptSerializer().Serialize(value);
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
