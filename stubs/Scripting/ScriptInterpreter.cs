// Part of the stand-in for the Windows COM Script Control (msscript.ocx). There is no VBScript here: this small
// interpreter runs the statements that the project's own code generates and that the sample's scripts use:
// Dim, assignments (to variables and to properties of host objects), calls of host methods with or without
// parentheses, default-member calls (QueryParams("p")), If/ElseIf/Else/End If (and the one-line If ... Then ...),
// string, number and True/False/Empty/vbCrLf/vbCr/vbLf literals, the operators & + - * / = <> < > <= >= Not And Or.
// Anything else is a script error. Host objects are called through reflection (IReflect, as IDispatch does).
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
		private static readonly string[] FKeywords = { "If", "Then", "Else", "ElseIf", "End", "Dim", "And", "Or", "Not", "True", "False", "Empty" };

		private readonly Dictionary<string, object> FObjects = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private readonly List<object> FGlobalMembers = new List<object>();
		private readonly Dictionary<string, object> FVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private List<ScriptToken> FTokens;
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
					throw ScriptException.Syntax(FTokens[FPos].Column);
				depth += line.Kind == "If" ? 1 : line.Kind == "EndIf" ? -1 : 0;
				if (depth < 0 || (depth == 0 && line.Kind == "ElseIf") || (depth == 0 && line.Kind == "Else"))
					throw ScriptException.Syntax(1);
				program.Add((line.Kind, line.Code, CurrentLine));
			}
			if (depth > 0)
				throw new ScriptException(1014, "Ожидается 'End If'", 1);

			var blocks = new Stack<(bool Parent, bool Taken)>();
			bool active = true;
			foreach (var line in program)
			{
				CurrentLine = line.Line;
				switch (line.Kind)
				{
					case "If":
						bool condition = active && Truth(line.Code());
						blocks.Push((active, condition));
						active = condition;
						break;
					case "ElseIf":
						var elseIf = blocks.Pop();
						active = elseIf.Parent && !elseIf.Taken && Truth(line.Code());
						blocks.Push((elseIf.Parent, elseIf.Taken || active));
						break;
					case "Else":
						var block = blocks.Pop();
						active = block.Parent && !block.Taken;
						blocks.Push((block.Parent, true));
						break;
					case "EndIf":
						active = blocks.Pop().Parent;
						break;
					default:
						if (active)
							line.Code();
						break;
				}
			}
		}

		private (string Kind, Func<object> Code) CompileLine()
		{
			if (Accept("If") || Accept("ElseIf"))
			{
				string kind = FTokens[FPos - 1].Text.Equals("If", StringComparison.OrdinalIgnoreCase) ? "If" : "ElseIf";
				Func<object> condition = ParseOr();
				Expect("Then");
				if (FPos == FTokens.Count)
					return (kind, condition);
				if (kind == "ElseIf")
					throw ScriptException.Syntax(FTokens[FPos].Column);
				Func<object> statement = ParseStatement();
				return ("Statement", () => Truth(condition()) ? statement() : null);
			}
			if (Accept("Else"))
				return ("Else", null);
			if (Accept("End"))
			{
				Expect("If");
				return ("EndIf", null);
			}
			if (Accept("Dim"))
			{
				var names = new List<string>();
				do
					names.Add(NextName().Text);
				while (Accept(","));
				return ("Statement", () =>
				{
					foreach (string name in names)
						if (!FVariables.ContainsKey(name))
							FVariables[name] = null;
					return null;
				});
			}
			return ("Statement", ParseStatement());
		}

		private Func<object> ParseStatement()
		{
			var chain = ParseChain();
			if (Accept("="))
			{
				Func<object> value = ParseOr();
				var last = chain[chain.Count - 1];
				if (last.Args != null)
					throw ScriptException.Syntax(last.Column);
				if (chain.Count == 1)
					return () => FVariables[last.Name] = value();
				var owner = chain.GetRange(0, chain.Count - 1);
				return () => Invoke(EvalChain(owner, null), last.Name, new[] { value() }, BindingFlags.SetProperty, last.Column);
			}
			if (FPos == FTokens.Count)
				return () => EvalChain(chain, null);
			if (chain[chain.Count - 1].Args != null)
				throw ScriptException.Syntax(FTokens[FPos].Column);
			var args = new List<Func<object>>();
			do
				args.Add(ParseOr());
			while (Accept(","));
			return () => EvalChain(chain, args);
		}

		private List<(string Name, List<Func<object>> Args, int Column)> ParseChain()
		{
			var chain = new List<(string Name, List<Func<object>> Args, int Column)>();
			do
			{
				ScriptToken name = NextName();
				List<Func<object>> args = null;
				if (Accept("("))
				{
					args = new List<Func<object>>();
					if (!Accept(")"))
					{
						do
							args.Add(ParseOr());
						while (Accept(","));
						Expect(")");
					}
				}
				chain.Add((name.Text, args, name.Column));
			}
			while (Accept("."));
			return chain;
		}

		private Func<object> ParseOr()
		{
			Func<object> left = ParseAnd();
			while (Accept("Or"))
			{
				Func<object> a = left, b = ParseAnd();
				left = () => Truth(a()) | Truth(b());
			}
			return left;
		}

		private Func<object> ParseAnd()
		{
			Func<object> left = ParseNot();
			while (Accept("And"))
			{
				Func<object> a = left, b = ParseNot();
				left = () => Truth(a()) & Truth(b());
			}
			return left;
		}

		private Func<object> ParseNot()
		{
			if (!Accept("Not"))
				return ParseBinary(0);
			Func<object> operand = ParseNot();
			return () => !Truth(operand());
		}

		private static readonly string[][] FLevels = { new[] { "=", "<>", "<", ">", "<=", ">=" }, new[] { "&" }, new[] { "+", "-" }, new[] { "*", "/" } };

		private Func<object> ParseBinary(int level)
		{
			if (level == FLevels.Length)
				return ParseUnary();
			Func<object> left = ParseBinary(level + 1);
			string op;
			while (FPos < FTokens.Count && FTokens[FPos].Kind == 'o' && (op = FLevels[level].FirstOrDefault(FTokens[FPos].Is)) != null)
			{
				FPos++;
				string opText = op;
				Func<object> a = left, b = ParseBinary(level + 1);
				left = () => Operate(opText, a(), b());
			}
			return left;
		}

		private Func<object> ParseUnary()
		{
			if (Accept("-"))
			{
				Func<object> operand = ParseUnary();
				return () => Operate("-", 0, operand());
			}
			if (FPos == FTokens.Count)
				throw ScriptException.Syntax(FTokens.Last().Column + FTokens.Last().Text.Length);
			ScriptToken token = FTokens[FPos];
			object constant = null;
			if (token.Kind == 'v' || TryConstant(token.Text, out constant))
			{
				FPos++;
				object value = token.Kind == 'v' ? token.Value : constant;
				return () => value;
			}
			if (Accept("("))
			{
				Func<object> inner = ParseOr();
				Expect(")");
				return inner;
			}
			var chain = ParseChain();
			return () => EvalChain(chain, null);
		}

		private static bool TryConstant(string name, out object value)
		{
			switch (name.ToLowerInvariant())
			{
				case "true": value = true; return true;
				case "false": value = false; return true;
				case "empty": value = null; return true;
				case "vbcrlf": value = "\r\n"; return true;
				case "vbcr": value = "\r"; return true;
				case "vblf": value = "\n"; return true;
				default: value = null; return false;
			}
		}

		private object EvalChain(List<(string Name, List<Func<object>> Args, int Column)> chain, List<Func<object>> tailArgs)
		{
			object current = null;
			for (int i = 0; i < chain.Count; i++)
			{
				var part = chain[i];
				var argList = i == chain.Count - 1 && tailArgs != null ? tailArgs : part.Args;
				object[] args = argList == null ? null : argList.Select(a => a()).ToArray();
				current = i == 0 ? Resolve(part.Name, args, part.Column) : Invoke(current, part.Name, args ?? new object[0], BindingFlags.InvokeMethod | BindingFlags.GetProperty, part.Column);
			}
			return current;
		}

		private object Resolve(string name, object[] args, int column)
		{
			object value;
			if (FVariables.TryGetValue(name, out value) || FObjects.TryGetValue(name, out value))
			{
				if (args == null)
					return value;
				DefaultMemberAttribute defaultMember = value == null ? null : (DefaultMemberAttribute)Attribute.GetCustomAttribute(value.GetType(), typeof(DefaultMemberAttribute));
				if (defaultMember == null)
					throw new ScriptException(13, "Несоответствие типа: '" + name + "'", column);
				return Invoke(value, defaultMember.MemberName, args, BindingFlags.InvokeMethod | BindingFlags.GetProperty, column);
			}
			foreach (object owner in FGlobalMembers)
				if ((owner as IReflect ?? owner.GetType()).GetMember(name, MemberFlags).Length > 0)
					return Invoke(owner, name, args ?? new object[0], BindingFlags.InvokeMethod | BindingFlags.GetProperty, column);
			if (args != null)
				throw new ScriptException(13, "Несоответствие типа: '" + name + "'", column);
			return null;
		}

		private static object Invoke(object target, string name, object[] args, BindingFlags flags, int column)
		{
			if (target == null)
				throw new ScriptException(424, "Требуется объект: '" + name + "'", column);
			try
			{
				return (target as IReflect ?? target.GetType()).InvokeMember(name, flags | MemberFlags | BindingFlags.OptionalParamBinding,
					null, target, args, null, CultureInfo.CurrentCulture, null);
			}
			catch (MissingMemberException)
			{
				throw new ScriptException(438, "Объект не поддерживает это свойство или метод: '" + name + "'", column);
			}
			catch (TargetInvocationException e)
			{
				throw new ScriptException(440, e.InnerException.Message, column);
			}
			catch (Exception e) when (!(e is ScriptException))
			{
				throw new ScriptException(440, e.Message, column);
			}
		}

		private static object Operate(string op, object a, object b)
		{
			switch (op)
			{
				case "&":
					return Str(a) + Str(b);
				case "+":
					if (a is string && b is string)
						return (string)a + b;
					goto default;
				case "=": return Compare(a, b) == 0;
				case "<>": return Compare(a, b) != 0;
				case "<": return Compare(a, b) < 0;
				case ">": return Compare(a, b) > 0;
				case "<=": return Compare(a, b) <= 0;
				case ">=": return Compare(a, b) >= 0;
				default:
					if ((a ?? 0) is int && (b ?? 0) is int && op != "/")
					{
						long x = (int)(a ?? 0), y = (int)(b ?? 0);
						long r = op == "+" ? x + y : op == "-" ? x - y : x * y;
						return r >= int.MinValue && r <= int.MaxValue ? (object)(int)r : (double)r;
					}
					double p = Number(a), q = Number(b);
					return op == "+" ? p + q : op == "-" ? p - q : op == "*" ? p * q : p / q;
			}
		}

		private static int Compare(object a, object b)
		{
			if (a != null && b != null && a.GetType() == b.GetType() && a is IComparable)
				return ((IComparable)a).CompareTo(b);
			if (IsNumeric(a) && IsNumeric(b))
				return Number(a).CompareTo(Number(b));
			return string.CompareOrdinal(Str(a), Str(b));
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
				throw new ScriptException(13, "Несоответствие типа", 1);
			}
		}

		private static string Str(object value)
		{
			return value is bool ? ((bool)value ? "True" : "False") : Convert.ToString(value, CultureInfo.CurrentCulture);
		}

		private static bool Truth(object value)
		{
			if (value is bool)
				return (bool)value;
			bool result;
			if (value is string && bool.TryParse((string)value, out result))
				return result;
			return Number(value) != 0;
		}

		private bool Accept(string text)
		{
			if (FPos < FTokens.Count && FTokens[FPos].Is(text))
			{
				FPos++;
				return true;
			}
			return false;
		}

		private void Expect(string text)
		{
			if (!Accept(text))
				throw new ScriptException(1002, "Синтаксическая ошибка: ожидается '" + text + "'",
					FPos < FTokens.Count ? FTokens[FPos].Column : FTokens.Last().Column + FTokens.Last().Text.Length);
		}

		private ScriptToken NextName()
		{
			if (FPos == FTokens.Count || FTokens[FPos].Kind != 'i' || FKeywords.Any(FTokens[FPos].Is))
				throw ScriptException.Syntax(FPos < FTokens.Count ? FTokens[FPos].Column : FTokens.Last().Column + FTokens.Last().Text.Length);
			return FTokens[FPos++];
		}

		private static List<ScriptToken> Tokenize(string line)
		{
			var tokens = new List<ScriptToken>();
			int i = 0;
			while (i < line.Length)
			{
				char c = line[i];
				int start = i;
				if (char.IsWhiteSpace(c))
					i++;
				else if (c == '\'')
					break;
				else if (c == '"')
				{
					var text = new System.Text.StringBuilder();
					for (i++; ; i++)
					{
						if (i == line.Length)
							throw new ScriptException(1033, "Незавершённая строковая константа", start + 1);
						if (line[i] == '"' && (i + 1 == line.Length || line[i + 1] != '"'))
							break;
						if (line[i] == '"')
							i++;
						text.Append(line[i]);
					}
					i++;
					tokens.Add(new ScriptToken('v', line.Substring(start, i - start), text.ToString(), start + 1));
				}
				else if (char.IsDigit(c))
				{
					while (i < line.Length && (char.IsDigit(line[i]) || line[i] == '.'))
						i++;
					string text = line.Substring(start, i - start);
					int integer;
					double real;
					if (!double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out real))
						throw ScriptException.Syntax(start + 1);
					object value = int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out integer) ? (object)integer : real;
					tokens.Add(new ScriptToken('v', text, value, start + 1));
				}
				else if (char.IsLetter(c) || c == '_')
				{
					while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] == '_'))
						i++;
					string name = line.Substring(start, i - start);
					if (name.Equals("Rem", StringComparison.OrdinalIgnoreCase))
						break;
					tokens.Add(new ScriptToken('i', name, null, start + 1));
				}
				else
				{
					string pair = i + 1 < line.Length ? line.Substring(i, 2) : null;
					string op = pair == "<>" || pair == "<=" || pair == ">=" ? pair : "&+-*/=<>(),.".IndexOf(c) >= 0 ? c.ToString() : null;
					if (op == null)
						throw new ScriptException(1032, "Недопустимый знак", start + 1);
					i += op.Length;
					tokens.Add(new ScriptToken('o', op, null, start + 1));
				}
			}
			return tokens;
		}
	}
}
