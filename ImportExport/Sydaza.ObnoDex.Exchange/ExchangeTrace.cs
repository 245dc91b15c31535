/*
 * Trace sink for exchange output. Null discards text because the base Write does nothing, while
 * Console overrides Write to print to the console. The format overloads go through string.Format,
 * and WriteLine appends CRLF as a second Write.
 */
using System;

namespace Sydaza.ObnoDex.Exchange {
	public class ExchangeTrace {
		public static ExchangeTrace Null = new ExchangeTrace();
		public static ExchangeTrace Console = new ConsoleTrace();
		
		private class ConsoleTrace : ExchangeTrace {
			public override void Write(string text) {
				System.Console.Write(text);
			}
		}
		
		public virtual void Write(string text) { }
		
		public void Write(string format, params object[] args) {
			Write(string.Format(format, args));
		}
		
		public void WriteLine(string text) {
			Write(text);
			Write("\r\n");
		}
		
		public void WriteLine(string format, params object[] args) {
			WriteLine(string.Format(format, args));
		}
	}
}
