/*
 * Runs a utility method chosen by name at run time. Run collects the public instance methods with
 * that name that are declared by classes derived from UtilityClass. It tries them one by one,
 * asking BindArguments to fill each method's arguments from the child elements of the parameters
 * XML, and invokes the first method that binds. If the name is not found, or if no overload binds,
 * the reason goes to the log through Fail and the exception is then thrown. Exceptions raised
 * inside the invoked method are not logged here and reach the caller as they are.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Utility.Log;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Utility {
	/// <summary>
	/// Класс утилиты прикладного слоя. Наследник объявляет открытый конструктор (DataApplication, UtilityLog, string)
	/// и открытые методы утилит; Run вызывает метод по имени, беря значения аргументов из дочерних элементов
	/// parameters с именами аргументов (текст в формате XStrUtils).
	/// </summary>
	public abstract class UtilityClass : IDisposable {

		/// <summary>
		/// Nothing is checked here. Log may be null, which is why Fail tests it.
		/// </summary>
		protected UtilityClass(DataApplication application, UtilityLog log, string context) {
			Application = application;
			Log = log;
			Context = context;
		}

		protected DataApplication Application { get; private set; }
		protected UtilityLog Log { get; private set; }
		/// <summary>Контекст запуска из записи запуска.</summary>
		protected string Context { get; private set; }

		public void Run(string methodName, XElement parameters) {
			// IsSpecialName drops property accessors and operators. The GetBaseDefinition test
			// drops methods declared by UtilityClass or object, such as Run, Dispose and ToString,
			// together with their overrides.
			MethodInfo[] methods = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.Where(m => m.Name == methodName && !m.IsSpecialName && m.GetBaseDefinition().DeclaringType.IsSubclassOf(typeof(UtilityClass))).ToArray();
			if (methods.Length == 0)
				throw Fail(new UtilityFunctionNotFoundException(String.Format("Метод \"{0}\" не найден в классе утилиты {1}.", methodName, GetType().FullName)));
			// Each overload that fails to bind overwrites this value, so the final message reports
			// the reason from the last overload tried.
			string error = null;
			// Overloads are tried in the order GetMethods returns them, and only the first one
			// that binds is invoked.
			foreach (MethodInfo method in methods) {
				// With null parameters, only methods that have no arguments or only optional ones
				// can bind.
				object[] arguments = BindArguments(method, parameters == null ? new XElement[0] : parameters.Elements().ToArray(), ref error);
				if (arguments == null)
					continue;
				try {
					method.Invoke(this, arguments);
				} catch (TargetInvocationException e) {
					// Rethrows the utility's own exception with its original stack trace, so the
					// caller never sees the reflection wrapper TargetInvocationException.
					ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				}
				return;
			}
			throw Fail(new InvalidUtilityMethodArgumentsException(String.Format("Метод {0}.{1}: {2}.", GetType().FullName, methodName, error)));
		}

		/// <summary>Значения аргументов метода или null (тогда error - почему не подошли).</summary>
		private static object[] BindArguments(MethodInfo method, XElement[] parameters, ref string error) {
			ParameterInfo[] arguments = method.GetParameters();
			// Any element that matches no argument name rejects this overload. For example,
			// elements a and b passed to M(a) give the error "нет аргумента "b"". Names are
			// compared case-sensitively.
			XElement extra = parameters.FirstOrDefault(p => !arguments.Any(a => a.Name == p.Name.LocalName));
			if (extra != null) {
				error = String.Format("нет аргумента \"{0}\"", extra.Name.LocalName);
				return null;
			}
			object[] result = new object[arguments.Length];
			for (int i = 0; i < arguments.Length; i++) {
				ParameterInfo argument = arguments[i];
				// If several elements share a name, only the first one is used.
				XElement parameter = parameters.FirstOrDefault(p => p.Name.LocalName == argument.Name);
				if (parameter == null) {
					if (!argument.IsOptional) {
						error = String.Format("не задан аргумент \"{0}\"", argument.Name);
						return null;
					}
					// Missing optional arguments take their declared defaults.
					result[i] = argument.DefaultValue;
					continue;
				}
				if (!TryConvert(parameter.Value, argument.ParameterType, out result[i])) {
					error = String.Format("значение \"{0}\" не подходит к аргументу \"{1}\" типа {2}", parameter.Value, argument.Name, argument.ParameterType.Name);
					return null;
				}
			}
			return result;
		}

		private static bool TryConvert(string text, Type type, out object value) {
			try {
				value = XStrUtils.ToObject(text, Type.GetTypeCode(type));
			} catch (Exception) {
				value = null;
				return false;
			}
			// A null result is accepted only for reference types. A non-null result must be an
			// instance of the argument type.
			return value == null ? !type.IsValueType : type.IsInstanceOfType(value);
		}

		/// <summary>
		/// Returns the exception it is given, so callers can write throw Fail(...).
		/// </summary>
		private Exception Fail(Exception e) {
			if (Log != null)
				Log.Append(EventKind.Error, e.Message);
			return e;
		}

		/// <summary>
		/// Does nothing here; derived utilities override it to release what they hold.
		/// </summary>
		public virtual void Dispose() {
		}
	}
}
