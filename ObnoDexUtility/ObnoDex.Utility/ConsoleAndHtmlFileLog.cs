/*
 * Mirrors each log event to the console and to log.html, which is recreated on construction. The
 * constructor writes the HTML header, AddToLog appends one paragraph per event, and Dispose must
 * run to close the document.
 */
using System;
using System.IO;
using System.Text;
using Sydaza.ObnoDex.Utility.Log;

namespace ObnoDex.Utility {
	public class ConsoleAndHtmlFileLog : UtilityLog {

		public ConsoleAndHtmlFileLog() {
			if (File.Exists(this._fileName)) {
				File.Delete(this._fileName);
			}
			// The declared windows-1251 charset matches the encoding AddToLog uses for its
			// appends.
			File.AppendAllText(this._fileName, "<html>\r\n<head>\r\n\t<meta http-equiv='Content-Type' content='text/html; charset=windows-1251'>\r\n</head>\r\n<body>");
		}

		string _fileName = "log.html";

		public override void Dispose() {
			base.Dispose();
			File.AppendAllText(this._fileName, "</body></html>");
		}

		protected override void AddToLog(EventKind kind, string url, string description, string group, string stackTrace) {
			string strConsole = String.Format("{0} - {1}", kind, description);
			// With a url, the description becomes the link text.
			string strHml = "<p>" + (String.IsNullOrEmpty(url) ? strConsole : String.Format("{0} - <a href='{2}'>{1}</a>", kind, description, url));
			if (!String.IsNullOrEmpty(group)) {
				// For example, group "G", kind Error and description "x" print "[G] Error - x".
				strConsole = string.Format("[{0}] {1}", group, strConsole);
				strHml = string.Format("[{0}] {1}", group, strHml);
			}
			if (!String.IsNullOrEmpty(stackTrace)) {
				strHml += "<br/><span color='red' style='margin-left: 2em;'>" + stackTrace + "</span>";
			}
			strHml += "</p>";
			Console.WriteLine(strConsole);
			File.AppendAllText(this._fileName, strHml, Encoding.GetEncoding(1251));
		}
	}
}
