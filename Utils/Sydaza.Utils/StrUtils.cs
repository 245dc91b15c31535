/*
 * Scans SQL and VB source text, builds VB-style script from text with <% %> blocks, and does
 * assorted string work. The Find* methods each walk a string from a start index and track whether
 * they are inside a quoted section, where a doubled quote mark stands for itself. They report the
 * next identifier, bracketed name or question mark through ref parameters, and leave those
 * parameters untouched when they return false. ConvertActiveContentToScriptText relies on
 * AppendEncodedVbLiteralString to turn literal text into VB string expressions. The rest splits
 * ORDER BY lists, joins lists, and reversibly escapes '%' and control characters as %XXXX hex
 * codes, while WordsFilter keeps parsed filter words per instance.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;

namespace Sydaza.Utils {
  public class StrUtils {
    public static bool IsNullOrEmpty(string s) {
      return string.IsNullOrEmpty(s);
    }

    public static bool CharCanBeUsedAsIdentifierFirstChar(char c) {
      return char.IsLetter(c) || c == '_';
    }

    public static bool CharCanBeUsedInIdentifier(char c) {
      return char.IsLetterOrDigit(c) || c == '_';
    }

    /// <summary>
    /// Splits on every comma with no regard for quotes; for "Name, Date desc" names becomes
    /// ["Name","Date"] and descs [false,true]. A part with no suffix counts as ascending, an empty
    /// orderBy yields one empty name, and orderBy must not be null.
    /// </summary>
    public static void ParseOrderBy(
      string orderBy,
      out string[] names,
      out bool[] descs
    ) {
      string[] parts = orderBy.Split(',');
      names = new string[parts.Length];
      descs = new bool[parts.Length];
      for (int i = 0; i < parts.Length; i++) {
        string name = parts[i].Trim();
        bool desc = false;
        // The suffix must follow a space, so a bare "DESC" stays a name; the lengths 4 and 5 strip
        // the space plus the keyword.
        if (name.EndsWith(
          " ASC", StringComparison.InvariantCultureIgnoreCase
        )) {
          name = name.Substring(0, name.Length - 4).Trim();
        } else if (name.EndsWith(
          " DESC", StringComparison.InvariantCultureIgnoreCase
        )) {
          desc = true;
          name = name.Substring(0, name.Length - 5).Trim();
        }
        names[i] = name;
        descs[i] = desc;
      }
    }

    /// <summary>
    /// Returns the next identifier that is outside quotes, where an identifier starts with a letter
    /// or underscore; names inside quotes or square brackets are skipped whole. nameEnd is
    /// exclusive, so for "select [a b], x" from 6 the result is x, and a token like "12ab" yields
    /// "ab".
    /// </summary>
    public static bool FindNameInSQL(
      string s, int startIndex, ref int nameStart, ref int nameEnd
    ) {
      char quotationMark = '\0';
      int length = s.Length;
      int i = startIndex;
      while (i < length) {
        char ch = s[i];
        // Inside a quoted section every character is ignored until the matching closing mark.
        if (quotationMark != '\0') { // internals of a quoted name
          if (ch == quotationMark) {
            // Advancing i here plus the loop's i++ steps past both marks of the doubled pair.
            if ((i < length - 1) && (s[i + 1] == ch)) {
              // this quotation mark is printed twice:
              // it means that it's here
              // as a character value, not as a closing quotation mark
              i++;
            } else {
              quotationMark = '\0';
            }
          }
        } else { // searching for next name
          if (ch == '"' || ch == '\'') { // start of a quoted name
            quotationMark = ch;
          } else if (ch == '[') { // start of a name enclosed in square brackets
            quotationMark = ']'; // this name can't include square brackets
          } else if (CharCanBeUsedAsIdentifierFirstChar(ch)) {
            // Extends over letters, digits and underscores, so the name covers [i, end).
            int end = i + 1;
            while ((end < length) &&
              (CharCanBeUsedInIdentifier(s[end]))
            ) {
              end++;
            }
            nameStart = i;
            nameEnd = end;
            return true;
          }
        }
        i++;
      }
      return false;
    }

    /// <summary>
    /// Unlike FindNameInSQL, bare identifiers are passed over and only a bracketed name is
    /// reported, with nameStart at '[' and nameEnd just past ']'. Quoted strings are skipped, so
    /// brackets inside them are not reported.
    /// </summary>
    public static bool FindNameEnclosedInSquareBracketsInSQL(
      string s, int startIndex, ref int nameStart, ref int nameEnd
    ) {
      char quotationMark = '\0';
      int i = startIndex;
      int length = s.Length;
      while (i < length) {
        char ch = s[i];
        if (quotationMark != '\0') { // internals of a quoted name
          if (ch == quotationMark) {
            if ((i < length - 1) && (s[i + 1] == ch)) {
              // this quotation mark is printed twice:
              // it means that it's here
              // as a character value, not as a closing quotation mark
              i++;
            } else {
              quotationMark = '\0';
            }
          }
        } else { // searching for next name
          if (ch == '"' || ch == '\'') { // start of a quoted name
            quotationMark = ch;
          } else if (ch == '[') { // start of a name enclosed in square brackets
            int end = i + 1;
            while (
              (end < length) &&
              (s[end] != ']')
            ) {
              end++;
            }
            // Without a closing bracket the name runs to the end of the string and true is still
            // returned.
            if (end < length) {
              end++;
            }
            nameStart = i;
            nameEnd = end;
            return true;
          }
        }
        i++;
      }
      return false;
    }

    /// <summary>
    /// Skips the rest of the current line and then every following CR or LF, so blank lines go too;
    /// the result may equal s.Length.
    /// </summary>
    private static int IndexOfNextNonEmptyLine(
      string s, int i
    ) {
      while (i < s.Length && s[i] != '\r' && s[i] != '\n') {
        i++;
      }
      while (i < s.Length && (s[i] == '\r' || s[i] == '\n')) {
        i++;
      }
      return i;
    }

    /// <summary>
    /// VB rules: only a double quote opens a string, while a single quote or a REM keyword (any
    /// case) starts a comment that runs to the end of the line.
    /// </summary>
    public static bool FindNameInVb(
      string s, int startIndex, ref int nameStart, ref int nameEnd
    ) {
      char quotationMark = '\0';
      int i = startIndex;
      int length = s.Length;
      while (i < length) {
        char ch = s[i];
        if (quotationMark != '\0') { // internals of a quoted name
          if (ch == quotationMark) {
            if ((i < length - 1) && (s[i + 1] == ch)) {
              // this quotation mark is printed twice:
              // it means that it's here
              // as a character value, not as a closing quotation mark
              i++;
            } else {
              quotationMark = '\0';
            }
          }
        } else { // searching for next name
          if (ch == '"') { // start of a quoted name
            quotationMark = ch;
          } else if (ch == '\'') { // start of a comment
            // continue avoids the loop's i++, which would otherwise skip the first character of
            // the next line.
            i = IndexOfNextNonEmptyLine(s, i);
            continue;
          } else if (
            CharCanBeUsedAsIdentifierFirstChar(ch) ||
            (ch == '_') // variable name can start with "_"
          ) {
            int end = i + 1;
            while ((end < length) &&
              (CharCanBeUsedInIdentifier(s[end]))
            ) {
              end++;
            }
            // The whole token is compared, so "Remark" is still returned as a name.
            if (string.Compare(s.Substring(i, end - i), "rem", true) == 0) {
              i = IndexOfNextNonEmptyLine(s, i);
              continue;
            } else {
              nameStart = i;
              nameEnd = end;
              return true;
            }
          }
        }
        i++;
      }
      return false;
    }

    /// <summary>
    /// Finds the first '?' outside quotes; in "a = '?' and b = ?" it is the second one.
    /// </summary>
    public static bool FindQuestionMarkInSql(
      string sql, int startIndex, ref int foundIndex
    ) {
      char quotationMark = '\0';
      int i = startIndex;
      int length = sql.Length;
      while (i < length) {
        char ch = sql[i];
        if (quotationMark != '\0') { // internals of a quoted name
          if (ch == quotationMark) {
            if ((i < length - 1) && (sql[i + 1] == ch)) {
              // this quotation mark is printed twice:
              // it means that it's here
              // as a character value, not as a closing quotation mark
              i++;
            } else {
              quotationMark = '\0';
            }
          }
        } else { // searching for next question mark
          if (ch == '"' || ch == '\'') { // start of a quoted name
            quotationMark = ch;
          } else if (ch == '?') {
            foundIndex = i;
            return true;
          }
        }
        i++;
      }
      return false;
    }

    /// <summary>
    /// Gives the string length when not found, so callers treat a missing marker as the end of the
    /// text.
    /// </summary>
    private static int IndexOfOrLength(string findWhere, string findWhat, int startIndex) {
      int index = findWhere.IndexOf(findWhat, startIndex);
      return index >= 0 ? index : findWhere.Length;
    }

    /// <summary>
    /// Each text run before "&lt;%" becomes a writeAction line with a VB literal, block content is
    /// copied as a code line, and "&lt;%=" puts writeAction before the expression. With writeAction
    /// "Write", "Hi &lt;%= x %&gt;!" gives Write "Hi ", then "Write  x ", then Write "!", each
    /// ending in CRLF.
    /// </summary>
    public static string ConvertActiveContentToScriptText(
      string activeContent, string writeAction
    ) {
      StringBuilder text = new StringBuilder();
      int pos = 0;
      while (pos < activeContent.Length) {
        int index = IndexOfOrLength(activeContent, "<%", pos);
        if (index > pos) { // the block has textual part before it
          string stringLiteral = activeContent.Substring(pos, index - pos);
          text.Append(writeAction).Append(' ');
          AppendEncodedVbLiteralString(stringLiteral, text);
          text.Append("\r\n");
        }
        // When no "<%" remains, index is the length, so pos passes the end and the loop stops.
        pos = index + 2;
        if (pos < activeContent.Length) {
          if (activeContent[pos] == '=') {
            pos++;
            text.Append(writeAction).Append(' ');
          }
          // An unclosed "<%" copies the rest of the text as code.
          index = IndexOfOrLength(activeContent, "%>", pos);
          text.Append(activeContent.Substring(pos, index - pos)).Append("\r\n");
          pos = (index < activeContent.Length) ? index + 2 : index;
        }
      }
      return text.ToString();
    }

    /// <summary>
    /// Doubles quote marks, then turns line breaks into concatenations with vbCrLf, vbCr or vbLf.
    /// CRLF is replaced first so the pair becomes one vbCrLf rather than vbCr &amp; vbLf.
    /// </summary>
    public static void AppendEncodedVbLiteralString(string s, StringBuilder text) {
      StringBuilder sb = new StringBuilder(s);
      sb.Replace("\"", "\"\"");
      sb.Replace("\r\n", "\" & vbCrLf & \"");
      sb.Replace("\r", "\" & vbCr & \"");
      sb.Replace("\n", "\" & vbLf & \"");
      s = sb.ToString();
      // A break at either end would leave an empty "" part, so the dangling quote and ampersand
      // are trimmed instead. For "a\r\n" the result is "a" & vbCrLf, and an empty string gives "".
      if (s.StartsWith("\" & ")) {
        sb.Remove(0, 4);
      } else {
        sb.Insert(0, '"');
      }
      if (s.EndsWith(" & \"")) {
        sb.Length = sb.Length - 4;
      } else {
        sb.Append('"');
      }
      text.Append(sb);
    }

    /// <summary>
    /// Uses ordinal string equality, so a null str matches a null entry.
    /// </summary>
    public static bool StrInList(string str, params string[] list) {
      foreach (string cur in list) {
        if (str == cur) return true;
      }
      return false;
    }

    /// <summary>
    /// A null delimiter concatenates the items directly; a non-null format is a composite format
    /// with the item as {0}, such as "[{0}]".
    /// </summary>
    public static void Join(IList list, string format, string delimiter, StringBuilder sb) {
      for (int i = 0; i < list.Count; i++) {
        if (i > 0 && delimiter != null) {
          sb.Append(delimiter);
        }
        if (format == null) {
          sb.Append(list[i]);
        } else {
          sb.AppendFormat(format, list[i]);
        }
      }
    }

    public static string Join(IList list, string format, string delimiter) {
      if (list.Count == 0) {
        return string.Empty;
      } else {
        StringBuilder sb = new StringBuilder();
        Join(list, format, delimiter, sb);
        return sb.ToString();
      }
    }

    /// <summary>
    /// Uses a comma with no space.
    /// </summary>
    public static string Join(IList list) {
      return Join(list, null, ",");
    }

    /// <summary>
    /// '%' and characters below space become '%' plus four uppercase hex digits, so "\n" becomes
    /// "%000A" and "%" becomes "%0025"; input with neither is returned as is.
    /// </summary>
    public static string EncodeMultilineString(string s) {
      bool found = false;
      for (int i = 0; i < s.Length; i++) {
        char c = s[i];
        if (c == '%' || c < ' ') {
          found = true;
          break;
        }
      }
      if (!found) return s;
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < s.Length; i++) {
        char c = s[i];
        if (c == '%' || c < ' ') {
          sb.Append('%');
          sb.AppendFormat("{0:X4}", (int)c);
        } else {
          sb.Append(c);
        }
      }
      return sb.ToString();
    }

    public static string DecodeMultilineString(string s) {
      if (s.IndexOf('%') < 0) return s;
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < s.Length; i++) {
        char c = s[i];
        if (c == '%') {
          // Reads exactly four hex characters after each '%', so a '%' followed by fewer than four
          // characters throws from Substring and non-hex characters throw from Parse.
          c = (char)int.Parse(s.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber);
          i += 4;
        }
        sb.Append(c);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Matches text against filter words that are split on characters up to space and uppercased.
    /// Check needs every word to start a word in the uppercased text, and an empty filter accepts
    /// everything.
    /// </summary>
    public class WordsFilter {
      string FFilter;
      StringCollection FFilterWords = new StringCollection();
      public WordsFilter(string filter) {
        Filter = filter;
      }
      public string Filter {
        get {
          return FFilter;
        }
        set {
          // Skips re-parsing for the same value; a null passed to the constructor returns here,
          // leaving no words.
          if (FFilter == value) return;
          FFilter = value;
          FFilterWords.Clear();
          string s = value.ToUpper();
          for (int i = 0; i < s.Length; ) {
            while (i < s.Length && s[i] <= ' ') i++;
            if (i < s.Length) {
              int j = i + 1;
              while (j < s.Length && s[j] > ' ') j++;
              FFilterWords.Add(s.Substring(i, j - i));
              i = j;
            }
          }
        }
      }
      public bool Check(string s) {
        if (FFilterWords.Count > 0) {
          s = s.ToUpper();
          for(int i = 0; i < FFilterWords.Count; i++) {
            if (!FindWord(FFilterWords[i], s)) return false;
          }
        }
        return true;
      }
      /// <summary>
      /// Finds an occurrence not preceded by a letter or digit, so matches are word prefixes. For
      /// "CAT" in "BOBCAT CATALOG" the hit at 3 follows 'B' and is skipped, and the hit at 7
      /// follows a space and succeeds.
      /// </summary>
      public static bool FindWord(string word, string where) {
        int i = 0;
        int j = 0;
        while (i < where.Length) {
          j = where.IndexOf(word, i);
          if (j < 0) return false;
          if (j == 0 || !char.IsLetterOrDigit(where, j - 1)) return true;
          i = j + word.Length;
        }
        return false;
      }
    }
  }
}
