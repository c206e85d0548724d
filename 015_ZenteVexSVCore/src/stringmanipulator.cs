/*
 * Edits a string in place through a StringBuilder and a cursor, Position, which searches move and
 * edits start from. Every public operation returns the same instance, so calls chain, for example
 * Find then Replace or SubstringUntil. Outputs other than the text itself go to Result, IntResult,
 * Matches and Positions, and later calls overwrite them. Literal searches use SVSearch objects
 * cached per search string and look only from the cursor onward, while FindRegex scans the whole
 * text. Call order matters because each call reads the cursor the previous one left, and a failed
 * Find leaves it at -1.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;

namespace ZenteVex.SVCore
{
	public class StringManipulator
	{
		/// <summary>
		/// Three loggers are named after the declaring type through reflection. The plain one
		/// carries Info and Debug messages, the Trace. one carries Entering and Exiting, and the
		/// Timer. one only decides whether SVTimerManager Start and Stop pairs run around an
		/// operation.
		/// </summary>
		static  SVLogger        logger =  SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static  SVLogger        trace_logger =  SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static  SVLogger		timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Cache of SVSearch objects keyed by search string, filled by GetSearch, so repeated
		/// searches for the same text reuse one object for the lifetime of this instance.
		/// </summary>
		private Hashtable	searchHashtable		=	new Hashtable();
		/// <summary>
		/// Cursor into stringBuilder; it is -1 after a failed Find or ReverseFind, or after Forward
		/// leaves the text.
		/// </summary>
		private int			position		=	0;
		private StringBuilder
							stringBuilder;
		/// <summary>
		/// Only FindRegex fills these, with one entry per match, and the two arrays share indexes.
		/// </summary>
		private string[]	matches			=	null;
		private int[]       positions		=   null;
		/// <summary>
		/// Output slots of the last Left, Right, SubstringUntil or ReplaceUntil call; only
		/// ReplaceUntil sets IntResult.
		/// </summary>
		private	string		result			=	null;
		private	int			intResult		=	0;

		public enum FindType : short
		{
			CaseSensitive				=		0x0000,
			CaseInsensitive				=		0x0001
		};
		public enum PositionType : short
		{
			PositionAtStart				=		0x0000,
			PositionAtEnd				=		0x0001
		};

		public StringManipulator(string theValue)
		{
			// Capacity is a fifth above the starting length, so 100 chars reserve 120, leaving
			// room for growth from Replace and Insert; theValue must not be null because its
			// Length is read.
			stringBuilder = new StringBuilder(theValue, theValue.Length * 6/5);
		}
		///
		/// properties
		///
		public 		int		Position
		{
			get {return position;}
			set {position = value;}
		}
		public 		string	Value
		{
			get {return stringBuilder.ToString();}
		}
		public		string	Result
		{
			get {return result;}
		}
		public		int		IntResult
		{
			get {return intResult;}
		}
		public		string[]Matches
		{
			get {return matches;}
		}
		public 		int[]	Positions
		{
			get { return positions; }
		}
		///
		/// cursor movement and private search helpers
		///
		public StringManipulator Forward(int theCount)
		{
			// Any result outside 0..Length-1 becomes -1; with length 10, position 8 and Forward(3)
			// the sum is 11, so the cursor becomes -1. On an empty text every move yields -1.
			position += theCount;
			if (position > (stringBuilder.Length -1) || position < 0)
			{
				position = -1;
			}
			return (this);
		}
		public StringManipulator Back(int theCount)
		{
			return (Forward(-theCount));
		}
		private SVSearch
				GetSearch(string theFind)
		{
			trace_logger.Entering();
			// Hashtable gives null for a missing key, which leads to creating and storing a new
			// SVSearch.
			SVSearch							svSearch	= (SVSearch) searchHashtable[theFind];

			if (svSearch == null)
			{
				logger.Info("The SVSearch was NOT found.");
				svSearch								= new SVSearch(theFind);
                searchHashtable[theFind]                = svSearch;
			}

			trace_logger.Exiting();
			return (svSearch);
		}
		private int Search(string theFind, int theStartIndex, int theLength, bool caseInsensitive)
		{
			int									result;

			trace_logger.Entering();
			if (logger.IsDebugEnabled)
            {
                logger.Debug("String to find: {0}", theFind);
            }

        	SVSearch								svSearch	= GetSearch(theFind);
			// SVSearch.Match looks only inside the window of theLength chars starting at
			// theStartIndex; callers use its return as an absolute index into the text, with -1
			// meaning no match.
			result										= svSearch.Match(stringBuilder, theStartIndex,
                                                                                 theLength, caseInsensitive);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", result);
            }

       		trace_logger.Exiting();
			return (result);
		}
		private int Search(string theFind, bool caseInsensitive)
		{
			trace_logger.Entering();
			// The window runs from the cursor to the end of the text.
			int									result	= Search(theFind, position, stringBuilder.Length - position, caseInsensitive);
			trace_logger.Exiting();
			return (result);
		}

		///
		///  public methods
		///
		public StringManipulator
			Find(string theFind, StringManipulator.FindType theFindType, StringManipulator.PositionType thePositionType)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
            {
                logger.Debug("Find: {0}", theFind);
            }
            if (timer_logger.IsDebugEnabled)
            {
                // Starts a timer named Type.Method; the matching Stop at the end of the method
                // runs under the same check.
                SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
				int			result					= -1;

			result										= Search(theFind,
																 (theFindType == FindType.CaseInsensitive)
            );
            // A miss sets the cursor to -1 whatever the PositionType. PositionAtEnd puts it just
            // past the match, so Find("=") in "abc=def" returns 3 and the cursor becomes 4.
            if (result == -1 || thePositionType == StringManipulator.PositionType.PositionAtStart)
            {
                position										= result;
            }
            else
            {
                position                                    = result + theFind.Length;
            }
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

			trace_logger.Exiting();
           return (this);
		}
		public StringManipulator
			ReverseFind(string theFind, StringManipulator.FindType theFindType, StringManipulator.PositionType thePositionType)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
            {
                logger.Debug("Find: {0}", theFind);
            }
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            int							result					= -1;
			int							run						= -1;
			int							end						= position;

			do
			{
				// Each pass moves the window start back by the search length and searches from
				// there up to the original cursor. The window grows leftward until a match appears
				// or the start drops below zero; with cursor 10 and a two-char search, windows
				// start at 8, 6, 4 and so on.
				end										-= theFind.Length;
				run										= Search(theFind, end, position - end,
																 (theFindType == StringManipulator.FindType.CaseInsensitive)
				);
			} while(run == -1 && end >= 0);

			result										= run;
			if (result == -1 || thePositionType == StringManipulator.PositionType.PositionAtStart)
			{
				position								= result;
			}
			else
			{
				position                                =   result + theFind.Length;
			}
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

			trace_logger.Exiting();
			return (this);
		}
        public StringManipulator
            FindRegex(string theFind, int theGroup)
        {
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

            ArrayList                   foundMatches = new ArrayList();
            ArrayList                   foundPositions = new ArrayList();

            // Runs over the whole text, ignoring the cursor, which stays unchanged.
            Match                       foundValue =
                    Regex.Match(Value, theFind);

            while(foundValue.Success)
            {
                // Stores the chosen group's text and its index in the full text, not the whole
                // match.
                foundMatches.Add(foundValue.Groups[theGroup].Value);
                foundPositions.Add(foundValue.Groups[theGroup].Index);
                foundValue                              =
                        foundValue.NextMatch();

            }
            matches										=  (string []) foundMatches.ToArray(typeof(string));
            positions                                   =  (int []) foundPositions.ToArray(typeof(int));
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

            return (this);

        }
        public StringManipulator
			Replace(string theReplace, int theCount)
		{
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Replace String: {0}", theReplace);
				logger.Debug("Count: {0}", theCount);
			}
			// Removes theCount chars at the cursor, then inserts. In "abcdef" with cursor 2,
			// Replace("XY", 3) gives "abXYf" and leaves the cursor at 4, just after the inserted
			// text.
			stringBuilder.Remove(position, theCount);
			stringBuilder.Insert(position, theReplace);
			position									+= theReplace.Length;

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();
			return (this);
		}
		public StringManipulator
            SubstringUntil(string theEnd)
		{
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

			result										=	null;
			// Case-sensitive search from the cursor for the terminator.
			int								end			=	Search(theEnd, false);
			if (end != -1)
			{
				// Result excludes the terminator and the cursor stops on its first char. In
				// "key=val;x" with cursor 4, SubstringUntil(";") yields "val" and cursor 7. A miss
				// leaves Result null and moves the cursor to the end.
				result                                  =   stringBuilder.ToString(position, (end - position));
				position								=	end;
			}
			else
			{
				position								=	stringBuilder.Length;
			}

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();
			return (this);
		}
        public StringManipulator
			ReplaceUntil(string theReplace, string theEnd)
		{
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

			intResult									=	-1;
			result										=	null;
			int								end			=	Search(theEnd, false);
			if (end != -1)
			{
				// IntResult and Result keep the length and text removed, and the cursor ends after
				// the replacement, on the terminator. On a miss they are -1 and null, the text is
				// untouched, and the cursor goes to the end.
				intResult								=	(end - position);
				result                                  =   stringBuilder.ToString(position, intResult);
				stringBuilder.Remove(position, intResult);
				stringBuilder.Insert(position, theReplace);
				position								+=	theReplace.Length;
			}
			else
			{
				position								=	stringBuilder.Length;
			}

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();
			return (this);
		}
		public StringManipulator
			Chop()
		{
			// Drops all text before the cursor, so the cursor resets to 0. Positions is cleared
			// because indexes recorded earlier no longer fit the shortened text, while Matches is
			// kept.
			stringBuilder.Remove(0, position);
			positions                                   = null;
			position									= 0;
			return (this);
		}
		public StringManipulator
			Insert(string theInsert)
		{
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
            }

			// The cursor moves past the inserted text, so consecutive Insert calls append in
			// order.
			stringBuilder.Insert(position, theInsert);
			position									+= theInsert.Length;

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

			return (this);
		}
		public StringManipulator
			Left()
		{
			if (position >= 0)
			{
				// Includes the char at the cursor, so cursor 3 in "abc=def" gives "abc="; with the
				// cursor at -1, Result keeps its previous value.
				result									= stringBuilder.ToString(0, position + 1);
			}
             return (this);
		}
        public StringManipulator
			Right()
		{
			if (position >= 0)
			{
				// Also includes the cursor char, so cursor 3 in "abc=def" gives "=def"; a -1
				// cursor leaves Result unchanged.
				result									= stringBuilder.ToString(position, stringBuilder.Length - position);
			}
			return (this);
		}
	}
}
