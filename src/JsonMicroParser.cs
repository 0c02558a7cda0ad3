/*
 * Reads JSON forward-only with one cursor over the input string. Callers call ExpectObjectStart,
 * then loop on HasNextObjectValue, reading each member with ExpectKey and then ExpectString,
 * ExpectInt or ExtractJson. ExtractJson returns a whole value's raw text without interpreting it,
 * tracking nesting on a stack. Instance state is the cursor plus a first-member flag. The string
 * buffer and scope stack are static, shared by every instance and guarded by locks. Errors surface
 * as JsonMicroParserException or as plain Exception.
 */
using System;
using System.Text;
using System.Collections.Generic;

#nullable enable

namespace NorriVo.SignalClient {
  /// <summary>Exception type for JSON internal micro-parser errors.</summary>
  public sealed class JsonMicroParserException : Exception {
    internal JsonMicroParserException(int position, string message)
        : base($"JSON parsing error at index {position}: {message}")
    {
    }
  }

  /// <summary>Very simple parser to extract numeric and string data from JSON.</summary>
  internal class JsonMicroParser {
    /// <summary>
    /// The offset lets parsing begin mid-string; a byte order mark is skipped only if it sits at
    /// that starting position.
    /// </summary>
    public JsonMicroParser(string input, int offset = 0) {
      m_Input = input;
      m_Cursor = offset;

      if(hasMore && m_Input[m_Cursor] == '\ufeff') {
        // Eat the leading UTF-8 specification mark (aka BOM)
        m_Cursor++;
      }
    }

    public bool hasMore => m_Cursor < m_Input.Length;

    public int cursorPosition => m_Cursor;

    public string ExpectString() {
      // The buffer is shared by every parser instance, so the lock serializes string reads across
      // threads, and it is emptied on each entry.
      lock(s_ParseBuffer) {
        s_ParseBuffer.Length = 0;

        SkipWhiteSpace();
        ExpectToken('"');

        bool escaped = false;
        while(hasMore) {
          char nextChar = m_Input[m_Cursor++];

          // This loop processes only a subset of JSON character escape
          // sequences that are defined in the spec; don't rely on 
          // this parser to fit every use-case!
          if(escaped) {
            switch(nextChar) {
              case '"':
                s_ParseBuffer.Append('"');
                break;
              case '\\':
                s_ParseBuffer.Append('\\');
                break;
              case '/':
                s_ParseBuffer.Append('/');
                break;
              case 'b':
                s_ParseBuffer.Append('\b');
                break;
              case 'f':
                s_ParseBuffer.Append('\f');
                break;
              case 'n':
                s_ParseBuffer.Append('\n');
                break;
              case 'r':
                s_ParseBuffer.Append('\r');
                break;
              case 't':
                s_ParseBuffer.Append('\t');
                break;
              default:
                throw new Exception("unknown escape sequence");
            }
            escaped = false;
          
          } else if(nextChar == '\\') {
            escaped = true;
          
          } else if(nextChar == '"') {
            // The closing quote has already been consumed, so the cursor is left just past the
            // string.
            return s_ParseBuffer.ToString();
          
          } else {
            s_ParseBuffer.Append(nextChar);
          }
        }

        // Reached when the input ends before an unescaped closing quote, as in "abc with no
        // terminator.
        throw new Exception("unexpected end of string");
      }
    }

    public int ExpectInt() {
      SkipWhiteSpace();
      int start = m_Cursor;

      // Only a run of digits is read, so a sign, point or exponent ends it: "-5" throws "number
      // expected", and "12.5" returns 12 with the cursor left on '.'.
      while(char.IsDigit(m_Input[m_Cursor])) {
        m_Cursor++;
      }

      if(start == m_Cursor) {
        throw new Exception("number expected");
      }

      string chars = m_Input.Substring(start, m_Cursor - start);
      // int.Parse throws OverflowException for digit runs beyond int range, such as 3000000000.
      return int.Parse(chars);
    }

    public string ExpectKey() {
      string key = ExpectString();
      ExpectToken(':');
      return key;
    }

    public char NextToken() {
      SkipWhiteSpace();
      ExpectMore();

      // Consumes the character, so the next read starts after it.
      return m_Input[m_Cursor++];
    }

    /// <summary>
    /// For `[1, "x"] }` it pushes on '[', steps over 1, skips ',', the space and the string "x",
    /// pops on ']' and returns `[1, "x"]`. A scalar such as 42 stops after one pass because the
    /// stack stays empty.
    /// </summary>
    public string ExtractJson() {
      SkipWhiteSpace();
      int startPosition = m_Cursor;

      // The stack is static and shared by every instance, so the lock keeps concurrent extractions
      // from mixing scopes.
      lock(s_ScopeStack) {
        s_ScopeStack.Clear();
        do {
          SkipWhiteSpace();
          ExpectMore();

          char next = m_Input[m_Cursor++];

          // What we do this here is watch for data scope markers in
          // the JSON, pushing them onto a stack and popping them off
          // as they're terminated.
          switch(next) {
            case '{':
              s_ScopeStack.Push(EScopeType.JObject);
              break;
            case '}':
              if(s_ScopeStack.Pop() != EScopeType.JObject) {
                throw new JsonMicroParserException(
                    m_Cursor - 1, "unexpected end of object '}' character");
              }
              break;
            case '[':
              s_ScopeStack.Push(EScopeType.JArray);
              break;
            case ']':
              if(s_ScopeStack.Pop() != EScopeType.JArray) {
                throw new JsonMicroParserException(
                    m_Cursor - 1, "unexpected end of array ']' character");
              }
              break;
            case '"':
              char stringCurr;
              bool stringEscaped = false;

              // A backslash also consumes the character after it, so an escaped quote such as \"
              // never ends the scan.
              do {
                ExpectMore();
                stringCurr = m_Input[m_Cursor++];
                if(stringCurr == '\\') {
                  ExpectMore();
                  m_Cursor++;
                  stringEscaped = true;
                } else {
                  stringEscaped = false;
                }
              } while(stringCurr != '"' || stringEscaped);
              break;
            default:
              // We assume this is the start of a number or of true,
              // false or null because we know it's some kind of valid
              // JSON literal, and this pattern matches properly.
              if(char.IsLetterOrDigit(next) || next == '+' || next == '-') {
                // We're looking for any type of floating-point, integer,
                // exponential, etc patterns.
                //
                // Since this is a 'microparser' we don't ensure that these
                // numbers are actually valid but JSON parsers probably will.
                ExpectMore();
                // The character that ends the literal is only peeked, not consumed, so a comma,
                // bracket or brace is left for the next pass or the caller; for true, the loop
                // stops on the ',' after e.
                next = m_Input[m_Cursor];
                while(char.IsLetterOrDigit(next) || next == '.' || next == '+' || next == '-') {
                  m_Cursor++;
                  ExpectMore();
                  next = m_Input[m_Cursor];
                }
              }
              break;
          }
        } while(s_ScopeStack.Count > 0);

        // The cursor sits just past the closing bracket, brace, quote or last literal character,
        // so the substring is exactly the value's text.
        return m_Input.Substring(startPosition, m_Cursor - startPosition);
      }
    }

    /// <summary>
    /// Accepts either the literal null, consuming its four characters, or '{', which is consumed
    /// and arms the first-member flag so that HasNextObjectValue does not demand a leading comma.
    /// </summary>
    public EJsonRef ExpectObjectStart() {
      SkipWhiteSpace();
      ExpectMore();

      char c = m_Input[m_Cursor];

      if(c == 'n' && m_Cursor + 3 < m_Input.Length
          && m_Input[m_Cursor + 1] == 'u' && m_Input[m_Cursor + 2] == 'l'
          && m_Input[m_Cursor + 3] == 'l') {
        m_Cursor += 4;
        return EJsonRef.Null;
      }

      if(c == '{') {
        m_IsObjectStart = true;
        m_Cursor += 1;
        return EJsonRef.Value;
      }

      throw new JsonMicroParserException(
          m_Cursor, "expected start of object marked by '{' character or null");
    }

    /// <summary>
    /// For {"a":1,"b":2} the first call returns true without consuming anything. After a:1 it
    /// consumes ',' and returns true; after b:2 it consumes '}' and returns false. A trailing comma
    /// makes it return true, and the following ExpectKey then fails on '}'.
    /// </summary>
    public bool HasNextObjectValue() {
      SkipWhiteSpace();
      ExpectMore();

      char c = m_Input[m_Cursor];
      if(c == '}') {
        m_IsObjectStart = false;
        m_Cursor += 1;
        return false;
      }

      if(m_IsObjectStart) {
        m_IsObjectStart = false;

        if(c == ',') {
          throw new JsonMicroParserException(
              m_Cursor, "unexpected ',' found at start of object");
        }

        return true;
      }

      if(c == ',') {
        m_Cursor += 1;
        return true;
      }

      throw new JsonMicroParserException(
          m_Cursor, $"unexpected character '{c}' found in object");
    }

    /// <summary>
    /// char.IsWhiteSpace accepts more characters than JSON's space, tab, carriage return and line
    /// feed.
    /// </summary>
    void SkipWhiteSpace() {
      while(hasMore && char.IsWhiteSpace(m_Input[m_Cursor])) {
        m_Cursor++;
      }
    }

    void ExpectMore() {
      if(!hasMore) {
        throw new JsonMicroParserException(
            m_Cursor, "unexpected end of JSON string");
      }
    }

    /// <summary>
    /// Consumes exactly the expected character after whitespace, or throws with the position of the
    /// character found.
    /// </summary>
    void ExpectToken(char targetChar) {
      SkipWhiteSpace();
      ExpectMore();

      char nextChar = m_Input[m_Cursor];
      if(nextChar != targetChar) {
        throw new JsonMicroParserException(
          m_Cursor,
          $"unexpected character '{nextChar}' in data, expected '{targetChar}'");
      }
      m_Cursor++;
    }

    private enum EScopeType {
      JObject,
      JArray
    }

    private readonly string m_Input;
    private int m_Cursor;

    /// <summary>
    /// One flag serves nested objects because an inner object's members are read fully, ending with
    /// its '}', before the outer loop checks for a comma.
    /// </summary>
    private bool m_IsObjectStart = false;

    private static StringBuilder s_ParseBuffer = new StringBuilder();
    private static Stack<EScopeType> s_ScopeStack = new Stack<EScopeType>();
  }
}
