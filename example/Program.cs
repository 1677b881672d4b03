/*
 * A client of the driver, doing the host's part that COM does on Windows: it gets a server-side
 * telescope the way the local server hands one to the in-process driver (the running-object-table
 * activator), then reads one call per line from standard input, "Member [arg ...]", and calls that
 * member of ITelescopeV3. A property is read when no argument follows and set when one does; a
 * method gets its arguments converted to its parameter types (invariant numbers, bool, enum names,
 * ISO dates; a missing trailing string is empty). Each call prints one line: the result, or the
 * exception's type and message. End of input disposes the telescope and ends the program.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ASCOM.BELLELIX.Def;
using ASCOM.DeviceInterface;

namespace BELLELIX.Telescope.Example
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var telescope = (ITelescopeV3)new ServerActivator().CreateTelescopeServer();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                try
                {
                    Console.WriteLine(Format(Call(telescope, words[0], words.Skip(1).ToArray())));
                }
                catch (Exception ex)
                {
                    Exception shown = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    Console.WriteLine(shown.GetType().Name + ": " + shown.Message);
                }
            }

            ((IDisposable)telescope).Dispose();
        }

        private static object Call(ITelescopeV3 telescope, string member, string[] args)
        {
            PropertyInfo property = typeof(ITelescopeV3).GetProperty(member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property != null)
            {
                if (args.Length == 0)
                {
                    return property.GetValue(telescope);
                }
                property.SetValue(telescope, Parse(args[0], property.PropertyType));
                return "OK";
            }

            MethodInfo method = typeof(ITelescopeV3).GetMethods().FirstOrDefault(m => string.Equals(m.Name, member, StringComparison.OrdinalIgnoreCase));
            if (method == null)
            {
                throw new MissingMemberException("ITelescopeV3 has no member " + member + ".");
            }

            ParameterInfo[] parameters = method.GetParameters();
            if (args.Length > parameters.Length)
            {
                throw new ArgumentException(method.Name + " takes " + parameters.Length + " argument(s).");
            }

            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i < args.Length)
                {
                    values[i] = Parse(args[i], parameters[i].ParameterType);
                }
                else if (parameters[i].ParameterType == typeof(string))
                {
                    values[i] = string.Empty;
                }
                else
                {
                    throw new ArgumentException(method.Name + " needs a value for " + parameters[i].Name + ".");
                }
            }

            object result = method.Invoke(telescope, values);
            return method.ReturnType == typeof(void) ? "OK" : result;
        }

        private static object Parse(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case null:
                    return "(null)";
                case string text:
                    return text;
                case DateTime date:
                    return date.ToString("o", CultureInfo.InvariantCulture);
                case IRate rate:
                    return Format(rate.Minimum) + ".." + Format(rate.Maximum);
                case IEnumerable items:
                    return string.Join(" ", items.Cast<object>().Select(Format));
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
