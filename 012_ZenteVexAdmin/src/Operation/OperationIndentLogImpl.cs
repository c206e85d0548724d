/*
 * Reads a log file and reprints the records of one thread to the console, indented by call depth.
 * A record is a line that starts with a date and time. A record ending in |Entering pushes a
 * LogEntry with the function name and its indent onto a stack. A record ending in |Exiting pops
 * back to the matching entry and restores that entry's indent. Lines without a timestamp are
 * printed unindented, and only while the last record was printed. Entries still on the stack at
 * the end are reported as unmatched.
 */
namespace ZenteVex.Admin.Operation
{
	using System;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Collections;
	
	/// <summary>
	/// Summary description for LogEntry.
	/// </summary>
	public class LogEntry
	{
		private string functionName;
		private int indent;
		public LogEntry(string theFunctionName, int theIndent)
		{
     		functionName = theFunctionName;
     		indent = theIndent;
		}
		public override string ToString()
		{
		    return "Function Name: " + functionName + ", Indent: " + indent;
		}
		public string FunctionName
		{
		    get {return functionName;}
		}
		public int Indent
		{
		    get {return indent;}
		}
	}
	/// <summary>
	/// Summary description for OperationIndentLogImpl.
	/// </summary>
	public class OperationIndentLogImpl : OperationCommon, IOperation
	{
		private String path;
		private String threadId;
		public OperationIndentLogImpl(String thePath, String theThreadId)
		{
			path = thePath;
			threadId = theThreadId;
		}
		public void Execute()
		{
			// Each call level adds 4 spaces of indent.
			int indentBy = 4;
			int indent = 0;
			bool print = false;
			Stack stack = new Stack();
			using (StreamReader sr = new StreamReader(path))
			{
				String line = sr.ReadLine();
				// Tracks whether the previous record of this thread was an Entering record.
				bool isEntering = false;
				while (line != null)
				{
					if (Regex.IsMatch(line, @"^[\d]{4}\-[\d]{2}\-[\d]{2} [\d]{2}:[\d]{2}:[\d]{2}"))
					{
						// With no thread id given, the first record that has a |digits| field
						// fixes the thread for the rest of the file.
						if (threadId == null || threadId.Length == 0)
						{
							Match mThreadId = Regex.Match(line, @"\|([\d]+)\|");
							if (mThreadId.Success)
							{
								threadId = mThreadId.Groups[1].ToString();
							}
						}
						int newSpaces = 0;
						if (line.IndexOf("|" + threadId + "|") != -1)
						{
							if (Regex.IsMatch(line, @"\|Entering$"))
							{
								Match mEnter = Regex.Match(line, @"\|([^\|]+)\|Entering$");
								if (mEnter.Success)
								{
									String enterFunc = mEnter.Groups[1].ToString();
									// Only an Entering record that follows a non-Entering record
									// adds a step here. Consecutive Entering records for A then B
									// print at 4 and 8, not 12, because the step added after
									// printing A already covers B.
									if (!isEntering)
									{
										indent += indentBy;
									}
									
									LogEntry theEntry = new LogEntry(enterFunc, indent);
									stack.Push(theEntry);
									newSpaces = indentBy;
								}
								isEntering = true;
							}
							else if (Regex.IsMatch(line, @"\|Exiting$"))
							{
								isEntering = false;
								Match mExit = Regex.Match(line, @"\|([^\|]+)\|Exiting$");
								if (mExit.Success)
								{
									String exitFunc = mExit.Groups[1].ToString();
									// Entries above the matching one are reported and dropped. If
									// no entry matches, the stack empties and the indent stays as
									// it was.
									while (stack.Count > 0)
									{
										LogEntry entry = (LogEntry)stack.Pop();
										if (entry.FunctionName == exitFunc)
										{
											indent = entry.Indent;
											newSpaces -= indentBy;
											break;
										}
										else
										{
											Console.WriteLine("<<<<< Inconsistent stack with method " + exitFunc + " in the log file and method " + entry.FunctionName + " on the stack.");
										}
									}
								}
							}
							else
							{
								isEntering = false;
							}
							for (int i = 0; i < indent; i++)
								Console.Write(" ");
							Console.WriteLine(line);
							print = true;
							// newSpaces is applied after printing. Lines after an Entering record
							// print one step deeper than it, and lines after an Exiting record one
							// step shallower.
							indent += newSpaces;
						}
						else
						{
							// A record from another thread also hides the continuation lines that
							// follow it.
							print = false;
						}
					}
					else if (print)
					{
						Console.WriteLine(line);
					}
					line = sr.ReadLine();
				}
			}
			while (stack.Count > 0)
			{
				LogEntry entry = (LogEntry)stack.Pop();
				Console.WriteLine("<<<<< Warning: Unmatched function " + entry.FunctionName + " left on the stack.");
			}
		}
	}
}
