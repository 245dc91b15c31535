// Part of the stand-in for the Windows COM Script Control (msscript.ocx). There is no VBScript here: this small
// interpreter runs the statements that the project's own code generates and that the sample's scripts use:
// Dim, assignments (to variables and to properties of host objects), calls of host methods with or without
// parentheses, default-member calls (QueryParams("p")), If ... Then / End If, string and integer literals,
// Empty/vbCrLf/vbCr/vbLf, the operators & = Not. Anything else is a script error. Host objects are called through
// reflection (IReflect, as IDispatch does).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Scripting
{
	internal class ScriptInterpreter
	{
		private const BindingFlags MemberFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
		// Else, ElseIf, And, Or, True, False are not supported: as names they give a syntax error.
		private static readonly string[] FKeywords = { "If", "Then", "Else", "ElseIf", "End", "Dim", "And", "Or", "Not", "True", "False", "Empty" };

		private readonly Dictionary<string, object> FObjects = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private readonly List<object> FGlobalMembers = new List<object>();
		private readonly Dictionary<string, object> FVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private List<(char Kind, string Text, object Value)> FTokens; // Kind: 'i' - имя, 'v' - строка или число (Text - null), 'o' - знак
		private int FPos;

		/// <summary>Номер строки (с 1), которая компилируется или выполняется.</summary>
		public int CurrentLine { get; private set; }

		public void AddObject(string name, object obj, bool addMembers)
		{
			FObjects[name] = obj;
			if (addMembers)
				FGlobalMembers.Add(obj);
		}

		public void Run(string code)
		{
			string[] lines = code.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
			var program = new List<(string Kind, Func<object> Code, int Line)>();
			int depth = 0;
			for (int i = 0; i < lines.Length; i++)
			{
				CurrentLine = i + 1;
				FTokens = Tokenize(lines[i]);
				FPos = 0;
				if (FTokens.Count == 0)
					continue;
				var line = CompileLine();
				if (FPos < FTokens.Count)
					throw ScriptException.Syntax();
				depth += line.Kind == "If" ? 1 : line.Kind == "EndIf" ? -1 : 0;
				if (depth < 0)
					throw ScriptException.Syntax();
				program.Add((line.Kind, line.Code, CurrentLine));
			}
			if (depth > 0)
				throw new ScriptException("Ожидается 'End If'");

			var blocks = new Stack<bool>();
			bool active = true;
			foreach (var line in program)
			{
				CurrentLine = line.Line;
				if (line.Kind == "If")
				{
					blocks.Push(active);
					active = active && Truth(line.Code());
				}
				else if (line.Kind == "EndIf")
					active = blocks.Pop();
				else if (active)
					line.Code();
			}
		}

		private (string Kind, Func<object> Code) CompileLine()
		{
			if (Accept("If"))
			{
				Func<object> condition = ParseNot();
				Expect("Then");
				return ("If", condition);
			}
			if (Accept("End"))
			{
				Expect("If");
				return ("EndIf", null);
			}
			if (Accept("Dim"))
			{
				// A name given to Dim again keeps its value and gives no error, whereas VBScript
				// reports a redefined name.
				var names = new List<string>();
				do
					names.Add(NextName());
				while (Accept(","));
				return ("Statement", () =>
				{
					foreach (string name in names)
						if (!FVariables.ContainsKey(name))
							FVariables[name] = null;
					return null;
				});
			}
			var chain = ParseChain();
			// There is no Set statement, so an object goes into a variable or property with a
			// plain =, whereas VBScript assigns an object reference only through Set.
			if (Accept("="))
			{
				Func<object> value = ParseNot();
				var last = chain[chain.Count - 1];
				if (last.Args != null)
					throw ScriptException.Syntax();
				if (chain.Count == 1)
					return ("Statement", () => FVariables[last.Name] = value());
				var owner = chain.GetRange(0, chain.Count - 1);
				return ("Statement", () => Invoke(EvalChain(owner, null), last.Name, new[] { value() }, BindingFlags.SetProperty));
			}
			if (FPos == FTokens.Count)
				return ("Statement", () => EvalChain(chain, null));
			if (chain[chain.Count - 1].Args != null)
				throw ScriptException.Syntax();
			var args = new List<Func<object>>();
			do
				args.Add(ParseNot());
			while (Accept(","));
			return ("Statement", () => EvalChain(chain, args));
		}

		private List<(string Name, List<Func<object>> Args)> ParseChain()
		{
			var chain = new List<(string Name, List<Func<object>> Args)>();
			do
			{
				string name = NextName();
				List<Func<object>> args = null;
				if (Accept("("))
				{
					args = new List<Func<object>>();
					if (!Accept(")"))
					{
						do
							args.Add(ParseNot());
						while (Accept(","));
						Expect(")");
					}
				}
				chain.Add((name, args));
			}
			while (Accept("."));
			return chain;
		}

		private Func<object> ParseNot()
		{
			if (Accept("Not"))
			{
				Func<object> operand = ParseNot();
				// Not here always gives a Boolean taken from the truth of its operand, so Not 5 is
				// False; VBScript's Not works bit by bit on numbers and gives -6, which an If
				// treats as true.
				return () => !Truth(operand());
			}
			Func<object> left = ParseConcat();
			while (Accept("="))
			{
				Func<object> a = left, b = ParseConcat();
				left = () => Equal(a(), b());
			}
			return left;
		}

		private Func<object> ParseConcat()
		{
			Func<object> left = ParseValue();
			while (Accept("&"))
			{
				Func<object> a = left, b = ParseValue();
				left = () => Str(a()) + Str(b());
			}
			return left;
		}

		private Func<object> ParseValue()
		{
			if (FPos == FTokens.Count)
				throw ScriptException.Syntax();
			var token = FTokens[FPos];
			object constant = null;
			if (token.Kind == 'v' || TryConstant(token.Text, out constant))
			{
				FPos++;
				object value = token.Kind == 'v' ? token.Value : constant;
				return () => value;
			}
			var chain = ParseChain();
			return () => EvalChain(chain, null);
		}

		private static bool TryConstant(string name, out object value)
		{
			switch (name.ToLowerInvariant())
			{
				case "empty": value = null; return true;
				case "vbcrlf": value = "\r\n"; return true;
				case "vbcr": value = "\r"; return true;
				case "vblf": value = "\n"; return true;
				default: value = null; return false;
			}
		}

		private object EvalChain(List<(string Name, List<Func<object>> Args)> chain, List<Func<object>> tailArgs)
		{
			object current = null;
			for (int i = 0; i < chain.Count; i++)
			{
				var part = chain[i];
				var argList = i == chain.Count - 1 && tailArgs != null ? tailArgs : part.Args;
				object[] args = argList == null ? null : argList.Select(a => a()).ToArray();
				current = i == 0 ? Resolve(part.Name, args) : Invoke(current, part.Name, args ?? new object[0], BindingFlags.InvokeMethod | BindingFlags.GetProperty);
			}
			return current;
		}

		private object Resolve(string name, object[] args)
		{
			object value;
			if (FVariables.TryGetValue(name, out value) || FObjects.TryGetValue(name, out value))
			{
				if (args == null)
					return value;
				DefaultMemberAttribute defaultMember = value == null ? null : (DefaultMemberAttribute)Attribute.GetCustomAttribute(value.GetType(), typeof(DefaultMemberAttribute));
				if (defaultMember == null)
					throw new ScriptException("Несоответствие типа: '" + name + "'");
				return Invoke(value, defaultMember.MemberName, args, BindingFlags.InvokeMethod | BindingFlags.GetProperty);
			}
			foreach (object owner in FGlobalMembers)
				if ((owner as IReflect ?? owner.GetType()).GetMember(name, MemberFlags).Length > 0)
					return Invoke(owner, name, args ?? new object[0], BindingFlags.InvokeMethod | BindingFlags.GetProperty);
			if (args != null)
				throw new ScriptException("Несоответствие типа: '" + name + "'");
			return null;
		}

		private static object Invoke(object target, string name, object[] args, BindingFlags flags)
		{
			if (target == null)
				throw new ScriptException("Требуется объект: '" + name + "'");
			try
			{
				return (target as IReflect ?? target.GetType()).InvokeMember(name, flags | MemberFlags | BindingFlags.OptionalParamBinding,
					null, target, args, null, CultureInfo.CurrentCulture, null);
			}
			catch (MissingMemberException)
			{
				throw new ScriptException("Объект не поддерживает это свойство или метод: '" + name + "'");
			}
			catch (TargetInvocationException e)
			{
				throw new ScriptException(e.InnerException.Message);
			}
			catch (Exception e) when (!(e is ScriptException))
			{
				throw new ScriptException(e.Message);
			}
		}

		private static bool Equal(object a, object b)
		{
			if (a != null && b != null && a.GetType() == b.GetType() && a is IComparable)
				return ((IComparable)a).CompareTo(b) == 0;
			if (IsNumeric(a) && IsNumeric(b))
				return Number(a) == Number(b);
			return Str(a) == Str(b);
		}

		private static bool IsNumeric(object value)
		{
			return value == null || (value is IConvertible && !(value is string) && !(value is bool) && !(value is DateTime));
		}

		private static double Number(object value)
		{
			try
			{
				return Convert.ToDouble(value ?? 0, CultureInfo.CurrentCulture);
			}
			catch (Exception e) when (e is FormatException || e is InvalidCastException)
			{
				throw new ScriptException("Несоответствие типа");
			}
		}

		private static string Str(object value)
		{
			return value is bool ? ((bool)value ? "True" : "False") : Convert.ToString(value, CultureInfo.CurrentCulture);
		}

		private static bool Truth(object value)
		{
			return value is bool ? (bool)value : Number(value) != 0;
		}

		private bool Accept(string text)
		{
			if (FPos < FTokens.Count && Is(FTokens[FPos].Text, text))
			{
				FPos++;
				return true;
			}
			return false;
		}

		private void Expect(string text)
		{
			if (!Accept(text))
				throw new ScriptException("Синтаксическая ошибка: ожидается '" + text + "'");
		}

		private string NextName()
		{
			if (FPos == FTokens.Count || FTokens[FPos].Kind != 'i' || FKeywords.Any(k => Is(FTokens[FPos].Text, k)))
				throw ScriptException.Syntax();
			return FTokens[FPos++].Text;
		}

		private static bool Is(string token, string text)
		{
			return string.Equals(token, text, StringComparison.OrdinalIgnoreCase);
		}

		private static List<(char, string, object)> Tokenize(string line)
		{
			var tokens = new List<(char, string, object)>();
			int i = 0;
			// Only the characters handled below are known, so an apostrophe gives the
			// invalid-character error instead of starting a comment as in VBScript, a colon cannot
			// join two statements on one line, and an underscore at the end of a line is not a
			// line continuation.
			while (i < line.Length)
			{
				char c = line[i];
				int start = i;
				if (char.IsWhiteSpace(c))
					i++;
				else if (c == '"')
				{
					var text = new System.Text.StringBuilder();
					for (i++; ; i++)
					{
						if (i == line.Length)
							throw new ScriptException("Незавершённая строковая константа");
						if (line[i] == '"' && (i + 1 == line.Length || line[i + 1] != '"'))
							break;
						if (line[i] == '"')
							i++;
						text.Append(line[i]);
					}
					i++;
					tokens.Add(('v', null, text.ToString()));
				}
				else if (char.IsDigit(c))
				{
					// Only runs of decimal digits become numbers, so 1.5, &H10 and a literal too
					// large for Int32 end in a syntax error here, while VBScript accepts all
					// three.
					while (i < line.Length && char.IsDigit(line[i]))
						i++;
					int integer;
					if (!int.TryParse(line.Substring(start, i - start), NumberStyles.None, CultureInfo.InvariantCulture, out integer))
						throw ScriptException.Syntax();
					tokens.Add(('v', null, integer));
				}
				else if (char.IsLetter(c) || c == '_')
				{
					while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] == '_'))
						i++;
					tokens.Add(('i', line.Substring(start, i - start), null));
				}
				else if ("&=(),.".IndexOf(c) >= 0)
					tokens.Add(('o', line[i++].ToString(), null));
				else
					throw new ScriptException("Недопустимый знак");
			}
			return tokens;
		}
	}
}
