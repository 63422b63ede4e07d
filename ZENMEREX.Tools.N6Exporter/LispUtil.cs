/*
 * Splits one line of a Lisp-style export into a queue of tokens: strings, longs, bracket and dot
 * characters, and null for NIL. When a quoted string runs to the end of the line, the method reads
 * more lines from the same reader, so the caller's reader moves past them. A colon anywhere
 * empties the queue. ConvertLispUTC stands alone and adds a count of seconds to a fixed 1900
 * start.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

namespace ZENMEREX.Tools.N6Exporter
{
	public class LispUtil
	{
      public const char LISP_LIST_START = '(';
      public const char LISP_LIST_END = ')';
      public const char LISP_CONS_MARKER = '.';
      public const char LISP_STRING_MARKER = '"';
      public const char LISP_ESCAPE_MARKER = '\\';
      public const string LISP_NULL_VALUE = "NIL";
      public const char LISP_COLON = ':';  // Used for finding field comments

      /// <summary>
      /// Every member is static, so the private constructor stops instances from being created.
      /// </summary>
      private LispUtil(){}
     
      public static Queue TokeniseLine(StreamReader aSR, string aLine)
      {
         Queue result = new Queue();
         int pos = -1;
         string line = aLine;

         // pos starts at -1 so the first increment lands on 0. Each branch leaves pos on the last
         // character it used.
         while (++pos < line.Length)  // pos incremented again in while below
         {
            if(line[pos] == LISP_STRING_MARKER) 
            {                
               StringBuilder buff = new StringBuilder();
                           
               // Case of a string ending at the end of the line - need to add newline back in
               if (pos + 1 == line.Length)
               {
                  // Appends one newline for each line read, and skips lines that are empty or a
                  // single space. Setting pos to -1 lets the inner loop restart at 0.
                  do
                  {
                     buff.AppendLine();
                     line = aSR.ReadLine();
                  } while (line.Length == 0 || (line.Length == 1 && line[0] == ' '));
                  pos = -1;
               }
               
               // The loop stops only at a quote that no backslash escapes.
               while (++pos < line.Length && line[pos] != LISP_STRING_MARKER)
               {   
                  // A backslash is dropped and the character after it kept, so \" yields " and \\
                  // yields \; a backslash that ends the line is dropped.
                  if (line[pos] != LISP_ESCAPE_MARKER || ++pos < line.Length)
                  {
                     buff.Append(line[pos]);                     
                  }
                                   
                  if (pos + 1 >= line.Length)
                  {
                     do
                     {
                        buff.AppendLine();                        
                        line = aSR.ReadLine();
                     } while (line.Length == 0 || (line.Length == 1 && line[0] == ' '));
                     
                     pos = -1;                           
                  }                        
               }
                                  
               // pos now sits on the closing quote, which the outer increment skips.
               result.Enqueue(buff.ToString());                              
            }
            else if (Char.IsDigit(line[pos]))
            {               
               StringBuilder digits = new StringBuilder();
               digits.Append(line[pos]);
              
               // Takes digits greedily, so "123)" yields 123L, and pos ends on the 3.
               while (pos + 1 < line.Length && Char.IsDigit(line[pos + 1]))
               {                                    
                  digits.Append(line[++pos]);
               }                  
               
               try
               {
                  result.Enqueue(Convert.ToInt64(digits.ToString()));               
               }
               catch (OverflowException)
               {
                  // Reached when the digits exceed the range of a long.
                  throw new Exception("Line Tokeniser - Overflow");
               }
            }
            else if (line[pos] == LISP_LIST_START || line[pos] == LISP_LIST_END ||
						   line[pos] == LISP_CONS_MARKER)
            {
               // Enqueued as a char, so consumers can tell brackets from strings by their type.
               result.Enqueue(line[pos]);               
            }
            else if (!Char.IsWhiteSpace(line[pos]))
            {
               // An N must begin NIL. pos += 2 leaves pos on the L.
               if (line[pos] == LISP_NULL_VALUE[0])
               {
                  // Make sure its NIL and not another character
                  if(String.Equals(line.Substring(pos, 3), LISP_NULL_VALUE)) 
                  {
                     result.Enqueue(null);
                     pos += 2;
                  }
                  else
                  {
                     throw new Exception("Line Tokeniser - invalid characters after N");
                  }
               }
               else if(line[pos] == LISP_COLON)
               {
                  // Clears any tokens already collected, so the whole line yields an empty queue.
                  result.Clear();
                  pos = line.Length;   // Just skip to end
               }
               else
               {
                  throw new Exception("Line Tokeniser - invalid character");
               } 
            }
         }

         return result;
      }

      public static DateTime ConvertLispUTC(long aUTC)
      {
         // The Kind is Unspecified, so ToLocalTime treats the sum as UTC and applies the local
         // offset in force at that date. For example, 3600 gives 01:00 UTC on 1 January 1900, as
         // local time.
         DateTime baseTime = new DateTime(1900, 1, 1, 0, 0, 0);
         baseTime = baseTime.AddSeconds(aUTC);
         baseTime = baseTime.ToLocalTime();        
         return baseTime;
      }
	}
}
