/*
 * Turns workflow expression strings into trees with the Tokenizer and Parser, then does one of
 * three things with a tree: evaluates it to a value, prints it as a CAML Where fragment with an
 * optional OrderBy, or collects its "@" parameter strings. Evaluation walks the tree recursively.
 * Identifiers are read through the variable interface, and built-in functions query the process,
 * the context and the date helper. Comparisons and logical operators produce 1.0 or 0.0 rather
 * than bool. CAML printing also recurses, and it carries state between recursive calls in two
 * instance fields so that a comparison with an empty string becomes IsNull or IsNotNull.
 */
namespace ZenteVex.WorkFlow.Eval
{
	using System;
	using System.Collections;
	using System.Reflection;
	using System.Resources;

	using ZenteVex.WorkFlow;
	using ZenteVex.SVCore;


	/// <summary>
	/// Summary description for Evaluator.
	/// </summary>
	public class Evaluator
	{
		/// <summary>
		/// Records the most recent Eq or Neq comparison while CAML is printed, so that an empty
		/// string literal can rewrite that opening tag into IsNull or IsNotNull.
		/// </summary>
		public enum EmptyColumnType { None, Equal, NotEqual }
		/// <summary>
		/// Case-insensitive store that StoreVariable writes and Reset clears; only the WFProcess
		/// constructor creates it, and identifier lookups go through the variable interface instead
		/// of this table.
		/// </summary>
		Hashtable vars;
		/// <summary>
		/// The general logger carries debug, info and error messages, while the "Trace." logger
		/// only records method entry and exit.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Holds the localized message templates whose keys appear in every exception this class
		/// raises.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", Assembly.GetExecutingAssembly());
		/// <summary>
		/// Only controls whether errors are logged before they are thrown; the exceptions are
		/// raised either way.
		/// </summary>
		bool logErrors = true;

		/// <summary>
		/// Resolves identifier values and backs the swimlane, approval, vote and match functions;
		/// it stays null with the SVDateTime-only constructor.
		/// </summary>
		private IWFVariables _IWFVariables;
		/// <summary>
		/// Set only by the WFProcess constructor; processinfo, taskinfo and activityinfo throw a
		/// NullProcess error when it is null, and name and rev read its definition directly.
		/// </summary>
		private WFProcess _process;
		/// <summary>
		/// Used to look up claims settings for swimlaneparticipants comparisons and to resolve
		/// performers for originator, participant and assignee.
		/// </summary>
		private WFContext _context;
		/// <summary>
		/// Localizes the process and assignment dates and is handed to the name generator.
		/// </summary>
		private SVDateTime _svDT;
        /// <summary>
        /// Set by the empty-string literal case of printExp after it rewrites the opening tag, so
        /// that the enclosing comparison closes with the matching null-test tag and then clears the
        /// flag.
        /// </summary>
        private bool blnIsEmptyColumn;
        /// <summary>
        /// Reset to None only after an empty-column rewrite, so after a normal comparison it keeps
        /// its last value until the next Eq or Neq overwrites it.
        /// </summary>
        private EmptyColumnType objEmptyColumnType;


		/// <summary>
		/// Builds an evaluator that reads variables through an interface but has no process, so the
		/// process-information functions throw; vars is not created here.
		/// </summary>
		public Evaluator(IWFVariables variableInterface, WFContext context, SVDateTime svDT)
		{
			_IWFVariables = variableInterface;
			_process = null;
			_context = context;
			_svDT = svDT;
		}

		/// <summary>
		/// Gives an evaluator with no variable source, context or process, enough for CAML
		/// generation, parameter listing and expressions built only from literals.
		/// </summary>
		public Evaluator(SVDateTime svDT)
		{
			_IWFVariables = null;
			_process = null;
			_context = null;
			_svDT = svDT;
		}

		/// <summary>
		/// Uses the process both as variable source and as process; vars is case-insensitive, so
		/// "Amount" and "amount" share one entry.
		/// </summary>
		public Evaluator(WFProcess process, WFContext context, SVDateTime svDT) 
		{
			vars = new Hashtable(CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default);
			_IWFVariables = process;
			_process = process;
			_context = context;
			_svDT = svDT;
		}

		/// <summary>
		/// Write-only switch that turns off error logging for callers that expect and handle
		/// failures.
		/// </summary>
		public bool LogErrors
		{
			set
			{
				logErrors = value;
			}
		}


		#region Evaluate a logical expression
		/// <summary>
		/// Runs the full tokenize, parse and evaluate pipeline and turns the result into a bool. A
		/// result of exactly 1.0 is true and any other double, such as 0.0 or 2.0, is false; a
		/// string or DateTime result raises a LogicalExpressionError exception. Example: "3 &gt; 2"
		/// evaluates to 1.0 and returns true.
		/// </summary>
		public bool EvaluateLogicalExp(string input)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled) logger.Debug("Input: {0}", input);

			bool blnReturn = false;
			string blank = " ";
			// Only trailing spaces are removed; leading spaces and other whitespace such as tabs
			// remain.
			input = input.TrimEnd(blank.ToCharArray());

			// A blank condition counts as satisfied.
			if (input.Length == 0)
			{
				trace_logger.Exiting();
				return true;
			} // END if input.Length == 0

			try 
			{
				// Lexer
				Tokenizer tok = Tokenizer.FromString(input);

				// Parse -> AST
				Parser p = new Parser(tok);
				Expression exp = p.Parse();

				// Evaluate
				object val = this.Evaluate(exp);

				// Arithmetic can also produce a double here, so "1 + 1" gives 2.0 and therefore
				// false rather than an error.
				if (val is double)
				{
					blnReturn = ((double)val == 1 ? true : false);
				} // END if
				else
				{
					if (logErrors) logger.Error("'" + input + "' is not a logical expression");
					string strMge = string.Format(rm.GetString("WFEvaluator.LogicalExpressionError"), input);
					System.Exception eLogical = new System.Exception(strMge);
					throw eLogical;
				} // END else

				if (logger.IsDebugEnabled) logger.Debug("Return: {0}", blnReturn);
				trace_logger.Exiting();
				return blnReturn;

			} // END try 
			catch (System.Exception e)
			{
				// Parser and evaluation exceptions reach the caller unchanged in type.
				throw e;
			} // END catch				

		} // END EvaluateLogicalExp
		#endregion


		#region Evaluate an expression
		/// <summary>
		/// Uses the same pipeline as EvaluateLogicalExp but returns the raw result: a double,
		/// string or DateTime, or whatever object the variable interface supplies. A blank input
		/// yields null instead of a value.
		/// </summary>
		public object EvaluateExp(string input)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled) logger.Debug("Input: {0}", input);

			string blank = " ";
			input = input.TrimEnd(blank.ToCharArray());

			if (input.Length == 0)
			{
				trace_logger.Exiting();
				return null;
			} // END if input.Length == 0

			try 
			{
				// Lexer
				Tokenizer tok = Tokenizer.FromString(input);

				// Parse -> AST
				Parser p = new Parser(tok);
				Expression exp = p.Parse();

				// Evaluate
				object val = this.Evaluate(exp);

				trace_logger.Exiting();
				return val;

			} // END try 
			catch (System.Exception e)
			{
				throw e;
			} // END catch				

		} // END EvaluateExp
		#endregion


		#region CAML
		/// <summary>
		/// Builds a CAML query from a filter expression. A trailing ORDER BY clause is cut off and
		/// turned into an OrderBy element, and what remains is parsed and printed inside Where.
		/// Null or blank input returns null. With only an ORDER BY clause, the result is the
		/// OrderBy element alone, because concatenating a null string with a string gives just that
		/// string.
		/// </summary>
		public string GenerateCAML(string input, Hashtable fieldDefs)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Input: {0}", input);

				foreach (string key in fieldDefs.Keys)
				{
					logger.Debug("Field: {0}", key);
				} // END foreach
			} // END if

			string blank = " ";
			string caml = null;

			string orderBy = "";
			// Anchored at the end of the input and matched case-insensitively, so only a final
			// clause counts. Group 1 captures the comma-separated bracketed names, each optionally
			// followed by asc or desc. Example: "[Status] = 'Open' order by [Created] desc,
			// [Title]" gives "[Created] desc, [Title]".
			string unsupportedCAMLRegex = ".*order[\\s]+by[\\s]+(\\[[^\\]]+\\]([\\s]+desc[\\s]*|[\\s]+asc[\\s]*)?([\\s]*,[\\s]*\\[[^\\]]+\\]([\\s]+desc[\\s]*|[\\s]+asc[\\s]*)?)*)[\\s]*$";

			if (input != null)
			{
				input = input.TrimEnd(blank.ToCharArray());

				if (input.Length > 0)
				{
					logger.Info("About to check order by.");
					System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(input, unsupportedCAMLRegex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

					if (match.Success)
					{
						logger.Info("BRANCH: Order by exists.");
						string strOrderBy = match.Groups[1].ToString();

						logger.Debug("Order by fields: {0}", strOrderBy );
						// Trace: "[Created] desc" is trimmed, loses "desc" and the brackets, and
						// becomes <FieldRef Name='Created' Ascending='False'/>; "[Title]" has no
						// suffix and stays ascending.
						string[] orderByArray = strOrderBy.Split(',');
						orderBy = "<OrderBy>";
						for (int i = 0; i < orderByArray.Length; i++)
						{
							bool blnDescend = false;

							logger.Debug("Descend: {0}", blnDescend);
							// Have to check for desc first, so for example " blah_asc" doesn't pass.
							orderByArray[i] = orderByArray[i].Trim();
							if (orderByArray[i].ToLower().EndsWith("desc"))
							{
								blnDescend = true;
								// The cut runs up to the trailing "desc" of the lowercased entry,
								// so a field name that itself contains "desc" is kept whole.
								orderByArray[i] = orderByArray[i].Substring(0, orderByArray[i].ToLower().LastIndexOf("desc"));
								orderByArray[i] = orderByArray[i].Trim();
							}
							else if (orderByArray[i].ToLower().EndsWith("asc"))
							{
								// The cut is taken at the trailing "asc", so an "asc" inside the
								// field name is kept.
								orderByArray[i] = orderByArray[i].Substring(0, orderByArray[i].ToLower().LastIndexOf("asc"));
								orderByArray[i] = orderByArray[i].Trim();							
							}
				
							// Order-by names are written as typed, without the fieldDefs lookup
							// that maps Where fields to their internal names.
							orderByArray[i] = orderByArray[i].Replace("[", "");
							orderByArray[i] = orderByArray[i].Replace("]", "");
							orderBy += "<FieldRef Name='";
							orderBy += orderByArray[i];
							orderBy += "' Ascending='";
							orderBy += (blnDescend ? "False" : "True");
							orderBy += "'/>";
						} // END for
						orderBy += "</OrderBy>";
						logger.Debug("Order by XML: {0}", orderBy);
				
						// This cut is made at the "order" that starts the matched clause, so a
						// field or string that contains "order" earlier in the filter is kept.
						int orderIndex = input.ToLower().LastIndexOf("order", match.Groups[1].Index);
						// The filter keeps everything before "order", for example "[Status] =
						// 'Open' ", and any trailing space is handled by the Trim check below.
						input = input.Substring(0, orderIndex);
						logger.Debug("Modified input: {0}", input);

					} // END if
					logger.Info("Checked order by.");

					// When the input held only an ORDER BY clause, no Where element is produced.
					if (input.Trim().Length > 0)
					{
						try 
						{
							// Lexer
							Tokenizer tok = Tokenizer.FromString(input);
							// The same flag is set in GetParameters, so both parse the filter in
							// the same mode.
							tok.ParseCAML = true;

							// Parse -> AST
							Hashtable pTypes = new Hashtable();
							Parser p = new Parser(tok);
							Expression exp = p.Parse();

							caml = "<Where>";
							// printExp appends onto "<Where>" and returns the extended string,
							// which is then closed.
							caml = printExp(exp, caml, fieldDefs, null, pTypes);
							caml += "</Where>";
						} // END try
						catch (System.Exception e)
						{
							// Logs the full exception text before passing it on, which includes
							// the FieldNotFound errors raised by printExp.
							if (logErrors) logger.Error("Exception thrown: {0}", e.ToString());
							throw e;
						} // END catch
					} // END if

					caml += orderBy;
				} // END if input.Length > 0
			} // END if input != null

			if (logger.IsDebugEnabled) logger.Debug("CAML: {0}", caml);
			trace_logger.Exiting();
			return caml;

		} // END GenerateCAML
		#endregion


		#region Print the parameters
		public ArrayList GetParameters(string input)
		{
			string blank = " ";
			ArrayList parms = new ArrayList();

			input = input.TrimEnd(blank.ToCharArray());

			if (input.Length == 0)
			{
				return parms;
			} // END if input.Length == 0

			try 
			{
				// Lexer
				Tokenizer tok = Tokenizer.FromString(input);
				tok.ParseCAML = true;

				// Parse -> AST
				Parser p = new Parser(tok);
				Expression exp = p.Parse();

				getParm(exp, parms);

				return parms;
			} // END try
			catch (System.Exception e)
			{
				throw e;
			} // END catch

		} // END GetParameters
		#endregion


		#region Print the AST expression to CAML
		/// <summary>
		/// Recursively appends the CAML for one tree node to inStr and returns the result. fType is
		/// the .NET type of the field in the nearest enclosing comparison and chooses the Value
		/// Type of literals. pTypes gathers parameter types. The method reads and writes
		/// blnIsEmptyColumn and objEmptyColumnType across recursive calls.
		/// </summary>
		private string printExp(Expression exp, string inStr, Hashtable fields, System.Type fType, Hashtable pTypes)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled) logger.Debug("inStr: {0}", inStr);

			string retStr = inStr;

			string sFieldName;
			EvalSPField objField;
			EvalSPField objTmpField;

			switch (exp.ExpType)
			{
				case ExpressionType.BinaryExpression:
					BinaryOperator op = ((BinaryExpression)exp).Op;
					
					// The opening tag is appended before the children so that the empty-string
					// case can locate it with LastIndexOf and rewrite it.
					retStr += "<" + OpName(op).ToString() + ">";

					// Starts from the inherited type. A field on the left and then a field on the
					// right each override it, so when both sides are fields the right-hand field's
					// type wins.
					System.Type newFType = fType;

					Identifier field = null;
					if (((BinaryExpression)exp).Lhs is Identifier)
					{
						field = (Identifier)((BinaryExpression)exp).Lhs;
						// Lookups use the name without brackets, so "[Due Date]" is found under
						// the key "Due Date".
						if (fields.Contains(this.unescapedFieldName(field.Name)))
						{
							objField = (EvalSPField)fields[this.unescapedFieldName(field.Name)];
							newFType = objField.FieldType;
						} // END if
					} // END if

					if (((BinaryExpression)exp).Rhs is Identifier)
					{
						field = (Identifier)((BinaryExpression)exp).Rhs;
						if (fields.Contains(this.unescapedFieldName(field.Name)))
						{
							objTmpField = (EvalSPField)fields[this.unescapedFieldName(field.Name)];
							newFType = objTmpField.FieldType;
						} // END if
					} // END if

					// And and Or leave the marker unchanged, so each leaf comparison below sets
					// its own.
					if (op == BinaryOperator.Equal)
                    {
                        objEmptyColumnType = EmptyColumnType.Equal;
                    } // END if

                    if (op == BinaryOperator.NotEqual)
                    {
                        objEmptyColumnType = EmptyColumnType.NotEqual;
                    } // END if

					// Left is printed before right, so for "[Owner] = ''" the FieldRef is already
					// in place when the literal rewrites the opening tag.
					retStr = this.printExp(((BinaryExpression)exp).Lhs, retStr, fields, newFType, pTypes);
					retStr = this.printExp(((BinaryExpression)exp).Rhs, retStr, fields, newFType, pTypes);

					// Trace: "[Owner] = ''" appends <Eq>, then <FieldRef Name='Owner' />, then the
					// literal swaps <Eq> for <IsNull>, and this branch closes the element with
					// </IsNull> and skips the normal closing tag.
					if (blnIsEmptyColumn) 
					{
						if ((op == BinaryOperator.Equal) || (op == BinaryOperator.NotEqual))
						{
                            if (objEmptyColumnType == EmptyColumnType.Equal)
                            {
							    retStr += "</IsNull>";
                            } // END if
                            else
                            {
                                retStr += "</IsNotNull>";
                            } // END else
						    blnIsEmptyColumn = false;
                            objEmptyColumnType = EmptyColumnType.None;
							break;
						} // END if
					} // END if

					retStr += "</" + OpName(op).ToString() + ">";
					break;

				case ExpressionType.Identifier:
					// An identifier must name a field in fieldDefs, otherwise a FieldNotFound
					// exception stops generation; the output uses the field's internal name.
					sFieldName = this.unescapedFieldName(((Identifier)exp).Name);
					objTmpField = (EvalSPField)fields[sFieldName];
					if (objTmpField != null) 
					{
						retStr += "<FieldRef Name='" + objTmpField.SPInternalName.ToString() + "' />";
					} // END if
					else
					{
						string strMge = string.Format(rm.GetString("WFEvaluator.FieldNotFound"), sFieldName.ToString());
						System.Exception eField = new System.Exception(strMge);
						throw eField;						
					} // END else
					break;

				case ExpressionType.Literal:
				{
					// The CAML type defaults to Number and follows the field type: Int32 gives
					// Integer, Single gives Float and String gives Text. Example: "[Priority] = 2"
					// against an Int32 field gives <Value Type='Integer'>2</Value>. The number is
					// formatted with the current culture.
					double val = ((Literal)exp).Val;
					string caml_type = "Number";

					if (fType != null)
					{
						if (fType.Name == "Int32")
						{
							caml_type = "Integer";
						} // END if

						if (fType.Name == "Int32")
						{
							caml_type = "Integer";
						} // END if

						if (fType.Name == "Single")
						{
							caml_type = "Float";
						} // END if
						if (fType.Name == "String")
						{
							caml_type = "Text";
						} // END if

					} // END if

					retStr += "<Value Type='" + caml_type + "'>" + val.ToString() + "</Value>";
					break;
				}

				case ExpressionType.LiteralString:
				{
					string val = ((LiteralString)exp).Val;
					// The CAML type defaults to Text; DateTime, Int32 and Single fields switch it
					// to DateTime, Integer and Float.
					string caml_type = "Text";

					if (fType != null)
					{
						if (fType.Name == "DateTime")
						{
							caml_type = "DateTime";
						} // END if

						if (fType.Name == "Int32")
						{
							caml_type = "Integer";
						} // END if

						if (fType.Name == "Single")
						{
							caml_type = "Float";
						} // END if
					} // END if

					// A value starting with "@" is a parameter: the "@" is dropped, so '@Start' is
					// emitted as "Start", and the first CAML type seen for each name is kept.
					if ((val.Length > 0) && (val.Substring(0,1) == "@"))
					{
						val = val.Substring(1);
						if (!pTypes.Contains(val))
						{
							pTypes.Add(val, caml_type);
						} // END if
					} // END if
					else
					{
						// A plain string compared with a DateTime field is parsed in the current
						// culture and rewritten in the sortable yyyy-MM-ddTHH:mm:ss pattern.
						if (fType.Name == "DateTime")
						{
							DateTime dt = DateTime.Parse(val);
							val = dt.ToString("s");
						} // END if
					} // END else

                    // An empty literal in an Eq or Neq comparison becomes a null test instead of a
                    // Value element.
                    if ((objEmptyColumnType != EmptyColumnType.None) && (string.IsNullOrEmpty(val)))
                    {
                        string tempStr = string.Empty;
                        string replaceStr = string.Empty;
                        if (objEmptyColumnType == EmptyColumnType.Equal)
                        {
                            tempStr = "<Eq>";
                            replaceStr = "<IsNull>";
                        } // END if
                        else
                        {
                            tempStr = "<Neq>";
                            replaceStr = "<IsNotNull>";
                        } // END else

                        // The most recent tag of this kind in the output belongs to the comparison
                        // currently being printed, so LastIndexOf selects the right one to
                        // rewrite.
                        int index = retStr.LastIndexOf(tempStr);
                        retStr = retStr.Remove(index, tempStr.Length);
                        retStr = retStr.Insert(index, replaceStr);
                        blnIsEmptyColumn = true;
                    }
                    else
                    {
					    // SecurityElement.Escape turns XML-special characters such as & and < into
					    // entities, so the value cannot break the CAML markup.
					    retStr += "<Value Type='" + caml_type + "'>" + System.Security.SecurityElement.Escape(val.ToString()) + "</Value>";
                    }
					break;
				}
			} // END switch

			trace_logger.Exiting();
			return retStr;
		} // END printExp
		#endregion

		#region Unescaped field name
		/// <summary>
		/// If the name starts with "[", the first and last characters are dropped, so "[Due Date]"
		/// becomes "Due Date"; the last character is not checked. The name must not be empty.
		/// </summary>
		private string unescapedFieldName(string name)
		{
			string unescapedName = name;

			// Strip [ ]'s
			if (unescapedName.Substring(0,1) == "[")
			{
				unescapedName = unescapedName.Substring(1, unescapedName.Length - 2);
			} // END if

			return unescapedName;
		} // END unescapedFieldName
		#endregion


		#region Get the parameters
		/// <summary>
		/// Collects every string literal that starts with "@" from the tree, in left-to-right order
		/// and including duplicates. The "@" is kept in each entry. An empty string literal is
		/// skipped.
		/// </summary>
		private void getParm(Expression exp, ArrayList parms)
		{
			// Only binary nodes and string literals are visited, so an "@" literal inside a
			// function argument or a unary expression is not collected.
			switch (exp.ExpType)
			{
				case ExpressionType.BinaryExpression:
					this.getParm(((BinaryExpression)exp).Lhs, parms);
					this.getParm(((BinaryExpression)exp).Rhs, parms);
					break;

				case ExpressionType.LiteralString:
				{
					string val = ((LiteralString)exp).Val;

					if ((val.Length > 0) && (val.Substring(0,1) == "@"))
					{
						parms.Add(val);
					} // END if

					break;
				}
			} // END switch

			return;
		} // END getParam
		#endregion


		#region Operator name
		/// <summary>
		/// Maps operators to CAML element names; Like becomes BeginsWith, and arithmetic operators,
		/// which have no case here, give an empty string.
		/// </summary>
		public static string OpName(BinaryOperator op)
		{
			string strOpName = "";
			switch (op)
			{ 
				case BinaryOperator.Contains:
					strOpName = "Contains";
					break;
				case BinaryOperator.Like:
					strOpName = "BeginsWith";
					break;
				case BinaryOperator.Equal:
					strOpName = "Eq";
					break;
				case BinaryOperator.NotEqual:
					strOpName = "Neq";
					break;
				case BinaryOperator.LessEqual:
					strOpName = "Leq";
					break;
				case BinaryOperator.LessThan:
					strOpName = "Lt";
					break;
				case BinaryOperator.Greater:
					strOpName = "Gt";
					break;
				case BinaryOperator.GreaterEqual:
					strOpName = "Geq";
					break;
				case BinaryOperator.And:
					strOpName = "And";
					break;
				case BinaryOperator.Or:
					strOpName = "Or";
					break;
			} // END switch
			return strOpName;
		} // END opName
		#endregion

		#region Reset
		/// <summary>
		/// Clears the assignment store; vars exists only when the WFProcess constructor was used.
		/// </summary>
		public void Reset()
		{
			vars.Clear();
		} // END Reset
		#endregion

		#region Evaluate
		/// <summary>
		/// Public entry point for trees that the caller has already parsed.
		/// </summary>
		public object Evaluate(Expression exp)
		{
			return EvalExpression(exp);
		} // END Evaluate
		#endregion

		#region Evaluate Expression
		/// <summary>
		/// Dispatches on the node type. Any other type raises an EvalException that carries the
		/// node's line and column.
		/// </summary>
		private object EvalExpression(Expression exp)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled) logger.Debug("Expression: {0}", exp.ToString());

			object val = null;

			switch (exp.ExpType) 
			{
				case ExpressionType.Assignment:
					val = EvalAssignment((Assignment)exp);
					break;

				case ExpressionType.BinaryExpression:
					val = EvalBinaryExpression((BinaryExpression)exp);
					break;

				case ExpressionType.Identifier:
					val = EvalIdentifier((Identifier)exp);
					break;

				case ExpressionType.Literal:
					val = EvalLiteral((Literal)exp);
					break;

				case ExpressionType.LiteralString:
					val = EvalLiteralString((LiteralString)exp);
					break;

				case ExpressionType.FunctionCall:
					val = EvalFunctionCall((FunctionCall)exp);
					break;
	
				case ExpressionType.UnaryExpression:
					val = EvalUnaryExpression((UnaryExpression)exp);
					break;

				default:
					string strMge2 = string.Format(rm.GetString("WFEvaluator.ExpressionTypeError"), exp.ExpType.ToString());
					throw new EvalException(strMge2, exp.Line, exp.Column);
			} // END switch

			trace_logger.Exiting();
			return val;			
		} // END EvalExpression
		#endregion

		#region Evaluate Assignment
		/// <summary>
		/// Stores the evaluated right side under the identifier's exact name, brackets included,
		/// and returns that value, so "x = 3" yields 3.0. Later identifier reads go through
		/// GetVariable, not this store.
		/// </summary>
		private object EvalAssignment(Assignment exp)
		{
			if (exp.Variable.ExpType != ExpressionType.Identifier)
			{
				throw new EvalException(rm.GetString("WFEvaluator.LHSAssignmentError"), exp.Line, exp.Column);
			} // END if

			string varName = ((Identifier)exp.Variable).Name;
			object val = EvalExpression(exp.Rhs);
			
			StoreVariable(varName, val);

			return val;
		} // END EvalAssignment
		#endregion

		#region Evaluate unary expression
		/// <summary>
		/// Accepts only a boxed double operand, so an int supplied by a variable raises
		/// UnaryOperatorError here even though binary operators accept it. Not treats any positive
		/// value as true: Not 2 gives 0, while Not 0 and Not -1 both give 1.
		/// </summary>
		private double EvalUnaryExpression(UnaryExpression exp)
		{
			trace_logger.Entering();

			object val = EvalExpression(exp.Exp);

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Op: {0}", exp.Op);
				logger.Debug("Val Type: {0}, Value: {1}", val.GetType(), val);
			} // END if
			if (!(val is double))
			{
				string strMge3 = string.Format(rm.GetString("WFEvaluator.UnaryOperatorError"), exp.Op.ToString());
				throw new EvalException(strMge3, exp.Line, exp.Column);
			} // END if

			double v = (double)val;
			double ret = 0;

			switch (exp.Op)
			{
				case UnaryOperator.Plus:
					ret = v;
					break;

				case UnaryOperator.Minus:
					ret = -v;
					break;

				case UnaryOperator.Not:
					ret = (v > 0) ? 0 : 1;
					break;

				default:
					string strMge4 = string.Format(rm.GetString("WFEvaluator.UnaryOperatorError"), exp.Op.ToString());
					throw new EvalException(strMge4, exp.Line, exp.Column);					
			} // END switch

			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", ret);
			trace_logger.Exiting();
			return ret;
		} // END EvalUnaryExpression
		#endregion

		#region Evaluate binary expression
		/// <summary>
		/// Both sides are evaluated before the operator is examined, so And and Or do not
		/// short-circuit, and an error on the right surfaces even when the left alone would decide.
		/// Numbers may be double or int and are compared as doubles.
		/// </summary>
		private object EvalBinaryExpression(BinaryExpression exp)
		{
			trace_logger.Entering();
			object ret = null;

			object lhs = EvalExpression(exp.Lhs);
			object rhs = EvalExpression(exp.Rhs);
			// When swimlaneparticipants is on the left and the site uses claims authentication,
			// the right-hand user value is replaced by its claims form so that both sides compare
			// in the same format. This step requires a context.
			if (exp.Lhs.ExpType == ExpressionType.FunctionCall)
			{
				logger.Info("Function call is being used");
				FunctionCall fn = exp.Lhs as FunctionCall;
				if (fn != null && fn.Name.ToLower().Equals("swimlaneparticipants", StringComparison.InvariantCulture))
				{
					if (rhs != null && SVCoreUtility.IsClaimsAuthenticationEnabled(_context.GetConfigurationContext().SiteGuid))
					{
						logger.Info(String.Format("Function name is swimlaneparticipants and claims authentication is being used.Going to get claims equivalent for {0}", rhs.ToString()));
						rhs = SVCoreUtility.GetClaimsEquivalent(rhs.ToString().Trim(), _context.GetConfigurationContext().SiteGuid, _context.GetConfigurationContext().WebGuid);
						logger.Info(String.Format("Got claims equivalent as {0}", rhs.ToString()));
					}
				}
				
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("lhs Type: {0}, Value: {1}", lhs.GetType(), lhs);
				logger.Debug("Op: {0}", exp.Op);
				logger.Debug("rhs Type: {0}, Value: {1}", rhs.GetType(), rhs);
			} // END if

			switch (exp.Op)
			{
				case BinaryOperator.Plus:
					// Two strings are concatenated and two numbers are added; a string mixed with
					// a number raises DataTypeError.
					if (lhs is string && rhs is string)
					{
						ret = (string)lhs + (string)rhs;
					} // END if
					else if (((lhs is double) || (lhs is int)) &&
							((rhs is double) || (rhs is int)))
					{
						ret = Convert.ToDouble(lhs) + Convert.ToDouble(rhs);
					} // END if
					else
					{
						string strMge7 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge7, exp.Line, exp.Column);
					} // END else
					break;

				case BinaryOperator.Minus:
					if ((lhs is string) || (rhs is string))
					{
						string strMge8 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge8, exp.Line, exp.Column);
					} // END if
					else
					{
						ret = Convert.ToDouble(lhs) - Convert.ToDouble(rhs);
					} // END else
					break;

				case BinaryOperator.Times:
					if ((lhs is string) || (rhs is string))
					{
						string strMge9 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge9, exp.Line, exp.Column);
					} // END if
					else
					{
						ret = Convert.ToDouble(lhs) * Convert.ToDouble(rhs);
					} // END else
					break;

				case BinaryOperator.Divide:
					if ((lhs is string) || (rhs is string))
					{
						string strMge10 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge10, exp.Line, exp.Column);
					} // END if
					else
					{
						ret = Convert.ToDouble(lhs) / Convert.ToDouble(rhs);
					} // END else
					break;

				case BinaryOperator.Equal:
					// Equality accepts two numbers, two strings (case-sensitive ordinal
					// comparison) or two DateTimes; mixed pairs such as "5" = 5 raise
					// DataTypeError.
					if (((lhs is double) || (lhs is int)) &&
						((rhs is double) || (rhs is int)))
					{
						ret = (Convert.ToDouble(lhs) == Convert.ToDouble(rhs)) ? 1.0 : 0.0;
					} // END if
					else if ((lhs is string) && (rhs is string))
					{
						ret = ((string)lhs == (string)rhs) ? 1.0 : 0.0;
					} // END else if
					else if ((lhs is DateTime) && (rhs is DateTime))
					{
						ret = ((DateTime)lhs == (DateTime)rhs) ? 1.0 : 0.0;
					} // END else if
					else
					{
						string strMge11 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge11, exp.Line, exp.Column);
					} // END else
					break;

				case BinaryOperator.NotEqual:
					if (((lhs is double) || (lhs is int)) &&
						((rhs is double) || (rhs is int)))
					{
						ret = (Convert.ToDouble(lhs) != Convert.ToDouble(rhs)) ? 1.0 : 0.0;
					} // END if
					else if ((lhs is string) && (rhs is string))
					{
						ret = ((string)lhs != (string)rhs) ? 1.0 : 0.0;
					} // END else if
					else if ((lhs is DateTime) && (rhs is DateTime))
					{
						ret = ((DateTime)lhs != (DateTime)rhs) ? 1.0 : 0.0;
					} // END else if
					else
					{
						string strMge12 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge12, exp.Line, exp.Column);
					} // END else
					break;

				case BinaryOperator.Greater:
					// Ordering accepts only two DateTimes or two numbers; strings cannot be
					// ordered.
					if ((lhs is DateTime) && (rhs is DateTime))
					{
						ret = ((DateTime)lhs > (DateTime)rhs) ? 1.0 : 0.0;
					} // END else if
					else if (((lhs is double) || (lhs is int)) &&
							((rhs is double) || (rhs is int)))
					{
						ret = (Convert.ToDouble(lhs) > Convert.ToDouble(rhs)) ? 1.0 : 0.0;
					} // END if
					else
					{
						string strMge13 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge13, exp.Line, exp.Column);
					} // END else
					break;

				case BinaryOperator.GreaterEqual:
					if ((lhs is DateTime) && (rhs is DateTime))
					{
						ret = ((DateTime)lhs >= (DateTime)rhs) ? 1.0 : 0.0;
					} // END else if
					else if (((lhs is double) || (lhs is int)) &&
							((rhs is double) || (rhs is int)))
					{
						ret = (Convert.ToDouble(lhs) >= Convert.ToDouble(rhs)) ? 1.0 : 0.0;
					} // END if
					else
					{
						string strMge14 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge14, exp.Line, exp.Column);
					} // END else
					break;

				case BinaryOperator.LessThan:
					if ((lhs is DateTime) && (rhs is DateTime))
					{
						ret = ((DateTime)lhs < (DateTime)rhs) ? 1.0 : 0.0;
					} // END else if
					else if (((lhs is double) || (lhs is int)) &&
							((rhs is double) || (rhs is int)))
					{
						ret = (Convert.ToDouble(lhs) < Convert.ToDouble(rhs)) ? 1.0 : 0.0;
					} // END if
					else
					{
						string strMge15 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge15, exp.Line, exp.Column);
					} // END else
					break;

				case BinaryOperator.LessEqual:
					if ((lhs is DateTime) && (rhs is DateTime))
					{
						ret = ((DateTime)lhs <= (DateTime)rhs) ? 1.0 : 0.0;
					} // END else if
					else if (((lhs is double) || (lhs is int)) &&
							((rhs is double) || (rhs is int)))
					{
						ret = (Convert.ToDouble(lhs) <= Convert.ToDouble(rhs)) ? 1.0 : 0.0;
					} // END if
					else
					{
						string strMge16 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge16, exp.Line, exp.Column);
					} // END else
					break;

				case BinaryOperator.And:
					// Only exactly 1 counts as true, so 2 And 1 gives 0.0, which matches how
					// EvaluateLogicalExp reads results.
					if (((lhs is double) || (lhs is int)) &&
						((rhs is double) || (rhs is int)))
					{
						ret = ((Convert.ToDouble(lhs) == 1) && (Convert.ToDouble(rhs) == 1)) ? 1.0 : 0.0;
					} // END if
					else
					{
						string strMge17 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge17, exp.Line, exp.Column);
					} // END else
					break;

				case BinaryOperator.Or:
					if (((lhs is double) || (lhs is int)) &&
						((rhs is double) || (rhs is int)))
					{
						ret = ((Convert.ToDouble(lhs) == 1) || (Convert.ToDouble(rhs) == 1)) ? 1.0 : 0.0;
					} // END if
					else
					{
						string strMge18 = string.Format(rm.GetString("WFEvaluator.DataTypeError"), exp.Op.ToString());
						throw new EvalException(strMge18, exp.Line, exp.Column);
					} //END else
					break;

				default:
					string strMge19 = string.Format(rm.GetString("WFEvaluator.BinaryOperatorError"), exp.Op.ToString());
					throw new EvalException(strMge19, exp.Line, exp.Column);
			} // END switch

			logger.Debug("Return: {0}", ret);
			trace_logger.Exiting();
			return ret;
		} // END EvalBinaryExpression
		#endregion

		#region Evaluate identifier
		/// <summary>
		/// Identifiers resolve through the variable interface, never through the assignment store.
		/// </summary>
		private object EvalIdentifier(Identifier exp)
		{
			return GetVariable(exp.Name);
		} // END EvalIdentifier
		#endregion

		#region Evaluate literal
		private double EvalLiteral(Literal exp)
		{
			return exp.Val;
		} // END EvalLiteral
		#endregion

		#region Evaluate literal string
		private string EvalLiteralString(LiteralString exp)
		{
			return exp.Val;
		} // END EvalLiteralString
		#endregion

		#region Evaluate function call
		/// <summary>
		/// The function name is lowercased, so "Approved" and "APPROVED" reach the same case. Each
		/// case checks the argument count before evaluating arguments, and predicate functions
		/// return 1.0 or 0.0. An argument cast to string must evaluate to a string, otherwise an
		/// InvalidCastException is raised.
		/// </summary>
		private object EvalFunctionCall(FunctionCall exp)
		{
			trace_logger.Entering();
			object retVal = null;

			string funcName = exp.Name.ToLower();
			if (logger.IsDebugEnabled) logger.Debug("Function: {0}", funcName);

			switch (funcName)
			{
				case "swimlaneparticipants":
				{
					AssertArgCount(exp, 1);
					string swimlaneName = (string)EvalExpression(exp.Args[0]);

					IWFVariables wfVar = _IWFVariables;
					string participants = wfVar.SwimlaneParticipants(-1L, swimlaneName);
					retVal = participants;

					break;
				
				} // END case "swimlaneparticipants"

				case "isassignmentvalid":
				{
					AssertArgCount(exp, 1);
					string[] swimlaneName = { ((string)EvalExpression(exp.Args[0])) };

					IWFVariables wfVar = _IWFVariables;
					if(wfVar.IsAssignmentValid(-1L,swimlaneName[0]))
						retVal = 1.0;
					else retVal = 0.0;
					break;
				
				} // END case "isassignmentvalid"
				
				case "insitegroup":
				{
					AssertArgCount(exp, 2);
					string groupName = (string)EvalExpression(exp.Args[0]);
					string userName = (string)EvalExpression(exp.Args[1]);
					IWFVariables wfVar = _IWFVariables;
					if(wfVar.inRole(-1L,groupName,userName))
						retVal = 1.0;
					else retVal = 0.0;
					break;
				} // END case "insitegroup"

				case "approved":
				{
					AssertArgCount(exp, 1);
					string swimlaneID = (string)EvalExpression(exp.Args[0]);

					IWFVariables wfVar = _IWFVariables;
					if (wfVar.isApproved(swimlaneID))
						retVal = 1.0;
					else
						retVal = 0.0;
					
					break;
				} // END case "approved"	
				

				
				case "autoapproved":
				{
					AssertArgCount(exp, 1);
					string id = (string)EvalExpression(exp.Args[0]);

					IWFVariables wfVar = _IWFVariables;
					if (wfVar.isAutoApproved(id))
						retVal = 1.0;
					else
						retVal = 0.0;
					
					break;
				} // END case "autoapproved"	
				
				case "explicitlyapproved":
				{
					AssertArgCount(exp, 1);
					string id = (string)EvalExpression(exp.Args[0]);

					IWFVariables wfVar = _IWFVariables;
					if (wfVar.isExplicitlyApproved(id))
						retVal = 1.0;
					else
						retVal = 0.0;
				
					break;
				} // END case "explicitlyapproved"	
				
				// Each argument has its surrounding double quotes trimmed and is then tried as a
				// variable name. A non-empty variable value replaces it. Example: input "Status"
				// holding "Approved" and pattern "^App" give 1.0. Regex.Match is unanchored unless
				// the pattern itself anchors.
				case "match":
				{
					// Argument check
					AssertArgCount(exp, 2);

					// Evaluate arguments
					string input = (string)EvalExpression(exp.Args[0]);
					string pattern = (string)EvalExpression(exp.Args[1]);

					// Remove left and right quotes in Input and Pattern
					input = input.Trim('"');
					pattern = pattern.Trim('"');
					if (logger.IsDebugEnabled)
					{						
						logger.Debug("Input: {0}", input);
						logger.Debug("Pattern: {0}", pattern);
					} // END if

					IWFVariables wfVar = _IWFVariables;

					// If we got something, use it
					if ((input != null) && (input.Length > 0))
					{
						logger.Info("BRANCH: Input is non-null.");
						string tstInput = (string)wfVar.getVariable(input);
						if ((tstInput != null) && (tstInput.Length > 0))
						{
							logger.Info("BRANCH: Getting variable was successful on input.");
							input = tstInput;
						} // END if
					} // END if

					// If we got something, use it
					string tstPattern = (string)wfVar.getVariable(pattern);
					if ((tstPattern != null) && (tstPattern.Length != 0))
					{
						logger.Info("BRANCH: Getting pattern was successful on input.");
						pattern = tstPattern;
					} // END if

					if (logger.IsDebugEnabled) logger.Debug("About to match.  Input: {0}, Pattern: {1}", 
						input, pattern);

					// Perform the match
					System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(input, pattern);

					// Determine outcome
					if (m.Success)
					{
						logger.Info("BRANCH: Match was successful.");
						retVal = 1.0;
					} // END if
					else
					{
						logger.Info("BRANCH: Match was NOT successful.");
						retVal = 0.0;
					} // END retVal
				
					break;

				} // END case "match"

				// The option name is case-insensitive. Dates are localized through _svDT with an
				// empty format argument, and an unknown option raises OptionError.
				case "processinfo":
				{
					AssertArgCount(exp, 1);
					string optionName = (string)EvalExpression(exp.Args[0]);
					string retInfo = "";
					
					if (_process != null)
					{
						if (logger.IsDebugEnabled) logger.Debug("processinfo: {0}", optionName);

						switch (optionName.ToLower())
						{
							case "name":
								retInfo = _process.getName();
								break;
							case "description":
								retInfo = _process.getDefinition().getDesc();
								break;
							case "startdate":
								retInfo = _svDT.GetLocalizedTime(_process.getCreationDate(),
									"");
								break;
							case "duedate":
								retInfo = _svDT.GetLocalizedTime(_process.getDueDate(),
									"");
								break;
							case "completedate":
								retInfo = _svDT.GetLocalizedTime(_process.getCompletionDate(),
									"");
								break;
							case "status":
								retInfo = _process.getStatus().ToString();
								break;

							case "originator":
                                // The originator is resolved with the performer key "Originator"
                                // and reported by full name.
                                IPerformer p = _process.getPerformerByKey(_context, "Originator", _process.getOriginator());
                                retInfo = p.FullName;
								break;

							default:
								string strMge1 = string.Format(rm.GetString("WFEvaluator.OptionError"), optionName);
								System.Exception e1 = new System.Exception(strMge1);
								throw e1;
						} // END switch
					} // END if _process 			
					else
					{
						throw new System.Exception(rm.GetString("WFEvaluator.NullProcess"));
                    } // END else

					retVal = retInfo;
					break;
				} // END case "processinfo"

				case "tonumber":
				{
					// Strings are parsed with double.Parse in the current culture, so "abc" raises
					// a FormatException; DateTime and other types raise NumberConversionError.
					AssertArgCount(exp, 1);
					double retInfo = 0;
					object argInfo = EvalExpression(exp.Args[0]);
					// A boxed int or float cannot be unboxed straight to double, so the value is
					// converted instead.
					if ((argInfo is double) || (argInfo is float) || (argInfo is int))
					{
						retInfo = Convert.ToDouble(argInfo);
					} // END if
					else if (argInfo is string)
					{
						retInfo = double.Parse((string)argInfo);
					} // END else if
					else
					{
						string strMge2 = string.Format(rm.GetString("WFEvaluator.NumberConversionError"), argInfo.ToString());
						System.Exception e2 = new System.Exception(strMge2);
						throw e2;					
					} // END else
					retVal = retInfo;

					break;

				} // END case "tonumber"

				case "todatetime":
				{
					// Strings are parsed with DateTime.Parse in the current culture; numbers and
					// other types raise DateTimeConversionError.
					AssertArgCount(exp, 1);
					DateTime retInfo;
					object argInfo = EvalExpression(exp.Args[0]);
					if (argInfo is DateTime)
					{
						retInfo = (DateTime)argInfo;
					} // END if
					else if (argInfo is string)
					{
						retInfo = DateTime.Parse((string)argInfo);
					} // END else if
					else
					{
						string strMge3 = string.Format(rm.GetString("WFEvaluator.DateTimeConversionError"), argInfo.ToString());
						System.Exception e3 = new System.Exception(strMge3);
						throw e3;					
					} // END else
					retVal = retInfo;

					break;

				} // END case "todatetime"

				case "tostring":
				{
					AssertArgCount(exp, 1);
					object argInfo = EvalExpression(exp.Args[0]);
					// Formats with the current culture, so 2.5 may appear as "2,5" under some
					// cultures.
					retVal = argInfo.ToString();

					break;

				} // END case "tostring"

				case "taskinfo":
				case "activityinfo":
				{
					// Both names work the same way. The activity definition is found by name, and
					// only the first assignment returned for its internal tag is used. With no
					// assignments, indexing element 0 fails.
					AssertArgCount(exp, 2);
					string activityName = (string)EvalExpression(exp.Args[0]);
					string optionName = (string)EvalExpression(exp.Args[1]);
					string retInfo = "";
					
					if (_process != null)
					{
						object[] daAssignment = _process.getAssignments((_process.getDefinition().getActivityDef(activityName)).getInternalTag());
						WFAssignment theAssignment = (WFAssignment)daAssignment[0];
						WFActivityDef def = _process.getDefinition().getActivityDef(activityName);

						if (logger.IsDebugEnabled) logger.Debug("activityinfo: {0}", optionName);

						switch (optionName.ToLower())
						{
							case "name":
								retInfo = def.getName();
								break;
							case "description":
								retInfo = def.getDesc();
								break;
							case "startdate":
								retInfo = _svDT.GetLocalizedTime(theAssignment.getAssignedDate(),
									"");
								break;
							case "duedate":
								retInfo = _svDT.GetLocalizedTime(theAssignment.getDueDate(),
									"");
								break;
							case "completedate":
								retInfo = _svDT.GetLocalizedTime(theAssignment.getCompletedDate(),
									"");
								break;
							case "status":
								retInfo = theAssignment.getStatus().ToString();
								break;
							case "disposition":
								retInfo = theAssignment.getStatusText().ToString();
								break;
							case "note":
								retInfo = theAssignment.getNote();
								break;
							// Participant and assignee resolve the same performer key and actor,
							// so they return the same full name.
							case "participant":
                                IPerformer a = _process.getPerformerByKey(_context, def.getPerformer(), theAssignment.getActor());
                                retInfo = a.FullName;
								break;
							case "assignee":
                                IPerformer b = _process.getPerformerByKey(_context, def.getPerformer(), theAssignment.getActor());
                                retInfo = b.FullName;
								break;
							case "swimlane":
								retInfo = def.getPerformer();
								break;
							default:
								string strMge4 = string.Format(rm.GetString("WFEvaluator.OptionError"), optionName);
								System.Exception e4 = new System.Exception(strMge4);
								throw e4;
						} // END switch
					} // END if _process 			
					else
					{
						throw new System.Exception(rm.GetString("WFEvaluator.NullProcess"));
					} // END else _process
				
					retVal = retInfo;
					break;
				} // END case "activityinfo"

				// Adds the given number of days to the current local time, so date(1) is tomorrow
				// at this hour and date(-0.5) is twelve hours ago. Only a double argument is
				// accepted.
				case "date":
				{
					AssertArgCount(exp, 1);
					object obj = EvalExpression(exp.Args[0]);
					if (obj is double)
					{
						DateTime dt = DateTime.Now;
						dt = dt.AddDays((double)obj);
						retVal = dt;
					} // END if
					else
					{
						throw new System.Exception(rm.GetString("WFEvaluator.DateFunctionParameterError"));
					} // END else
					break;
				} // END case "date"

				// Returns the absolute number of whole days between the two values, truncated, so
				// a 36-hour gap gives 1.
				case "days":
				{
					AssertArgCount(exp, 2);
					object theDT1 = EvalExpression(exp.Args[0]);
					object theDT2 = EvalExpression(exp.Args[1]);
					if ((theDT1 is DateTime) && (theDT2 is DateTime))
					{
						TimeSpan diff = (DateTime) theDT2 - (DateTime) theDT1;
						retVal = (double) Math.Abs(diff.Days);
					} // END if
					else
					{
						throw new System.Exception(rm.GetString("WFEvaluator.DaysFunctionParameterError"));
					} // END else
					break;
				} // END case "days"

				// Builds the configuration context from the two GUID strings stored in the process
				// definition before generating a name from the template. Each string must parse as
				// a Guid, otherwise the Guid constructor throws.
				case "name":
				{
					AssertArgCount(exp, 1);
					String strVal = (String) EvalExpression(exp.Args[0]);
					String strWebGuid = _process.getDefinition().getContext();
					String strSiteGuid = _process.getDefinition().getContext2();

					SVConfigurationContext objSVConfiguration = new SVConfigurationContext(new System.Guid(strSiteGuid), new System.Guid(strWebGuid));

					SVCore.GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(objSVConfiguration);

					ZenteVex.NameGen.SVNameGen nameGen = new ZenteVex.NameGen.SVNameGen(strSiteGuid,
						strWebGuid, this._svDT);

					string newName = nameGen.MakeNameFromTemplate(strVal);
					retVal = newName;
					break;
				} // END case "name"

				// Works like name but passes two template strings to the name generator.
				case "rev":
				{
					AssertArgCount(exp, 2);
					string tempStr1 = (string)EvalExpression(exp.Args[0]);
					string tempStr2 = (string)EvalExpression(exp.Args[1]);

					String strWebGuid = _process.getDefinition().getContext();
					String strSiteGuid = _process.getDefinition().getContext2();

					SVConfigurationContext objSVConfiguration = new SVConfigurationContext(new System.Guid(strSiteGuid), new System.Guid(strWebGuid));

					SVCore.GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(objSVConfiguration);

					ZenteVex.NameGen.SVNameGen nameGen = new ZenteVex.NameGen.SVNameGen(strSiteGuid,
						strWebGuid, this._svDT);

					string newName = nameGen.MakeNameFromTemplate(tempStr1, tempStr2);
					retVal = newName;
					break;
				} // END case "rev"

				// Returns the approval count as a double, so it can be compared directly, for
				// example approvedvote('Review') >= 2.
				case "approvedvote":
				{
					AssertArgCount(exp, 1);
					string id = (string)EvalExpression(exp.Args[0]);

					IWFVariables wfVar = _IWFVariables;
					double votes = wfVar.getApprovedVotes(id);
					retVal = votes;
					
					break;
				} // END case "approvedvote"	

				case "rejectedvote":
				{
					AssertArgCount(exp, 1);
					string id = (string)EvalExpression(exp.Args[0]);

					IWFVariables wfVar = _IWFVariables;
					double votes = wfVar.getRejectedVotes(id);
					retVal = votes;
				
					break;
				} // END case "rejectedvote"	

				case "rejected":
				{
					AssertArgCount(exp, 1);
					string activityName = (string)EvalExpression(exp.Args[0]);

					IWFVariables wfVar = _IWFVariables;
					if (wfVar.isRejected(activityName))
						retVal = 1.0;
					else
						retVal = 0.0;

					break;
				} // END case "rejected"	
				
				

				// Each math function unboxes its argument straight to double, so an int value from
				// a variable raises an InvalidCastException. Out-of-domain inputs such as sqrt(-1)
				// or log(0) give NaN or negative infinity rather than an error.
				case "sin":
				{
					AssertArgCount(exp, 1);
					double x = (double)EvalExpression(exp.Args[0]);
					retVal = Math.Sin(x);
					break;
				} // END

				case "cos":
				{
					AssertArgCount(exp, 1);
					double x = (double)EvalExpression(exp.Args[0]);
					retVal = Math.Cos(x);
					break;
				} // END

				case "abs":
				{
					AssertArgCount(exp, 1);
					double x = (double)EvalExpression(exp.Args[0]);
					retVal = Math.Abs(x);
					break;
				} // END

				case "pow":
				{
					AssertArgCount(exp, 2);
					double x = (double)EvalExpression(exp.Args[0]);
					double y = (double)EvalExpression(exp.Args[1]);
					retVal = Math.Pow(x, y);
					break;
				} // END

				case "sqrt":
				{
					AssertArgCount(exp, 1);
					double x = (double)EvalExpression(exp.Args[0]);
					retVal = Math.Sqrt(x);
					break;
				} // END

				case "exp":
				{
					AssertArgCount(exp, 1);
					double x = (double)EvalExpression(exp.Args[0]);
					retVal = Math.Exp(x);
					break;
				} // END

				case "log":
				{
					AssertArgCount(exp, 1);
					double x = (double)EvalExpression(exp.Args[0]);
					retVal = Math.Log(x);
					break;
				} // END

				// Unknown function names raise an EvalException that carries the call's line and
				// column.
				default:
				{
					string strMge19 = string.Format(rm.GetString("WFEvaluator.UndefinedFunctionError"), exp.Name);
					throw new EvalException(strMge19, exp.Line, exp.Column);
				}
			} // END switch

			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", retVal);
			trace_logger.Exiting();
			return retVal;
		} // END EvalFunctionCall
		#endregion

		#region Assert argument count
		/// <summary>
		/// Requires an exact argument count; for example, pow with three arguments fails here
		/// before any argument is evaluated.
		/// </summary>
		private void AssertArgCount(FunctionCall exp, int count) 
		{
			if (exp.Args.Count != count) 
			{
				string strMge20 = string.Format(rm.GetString("WFEvaluator.ParameterCoundError"), exp.Name, count);
				throw new EvalException(strMge20, exp.Line, exp.Column);
			} // END if
		} // END AssertArgCount
		#endregion

		#region Store variable
		/// <summary>
		/// Overwrites any earlier value with the same name, ignoring case, because of how vars was
		/// constructed.
		/// </summary>
		public void StoreVariable(string name, object value) 
		{
			vars[name] = value;
		} // END StoreVariable
		#endregion

		#region Get variable
		/// <summary>
		/// Removes every "[" and "]" anywhere in the name, not just the outer pair, so "[Due Date]"
		/// is looked up as "Due Date". A null value raises an EvalException with line and column 0,
		/// which is logged when logErrors is set. Other exceptions from getVariable pass through
		/// without being logged.
		/// </summary>
		public object GetVariable(string name) 
		{
			trace_logger.Entering();

			IWFVariables wfv = _IWFVariables;
			string nocaret = name.Replace("[", "");
			nocaret = nocaret.Replace("]", "");

			object val = null;
			try
			{
				val = wfv.getVariable(nocaret);
				if (val == null)
				{
					logger.Warn("Variable " + name + " = null");
					string strMge21 = string.Format(rm.GetString("WFEvaluator.NullVariableError"), name);
					throw new EvalException(strMge21, 0, 0);
				} // END if
			} // END try
			catch (EvalException ee)
			{
				if (logErrors) logger.Error("Evaluator Exception: " + ee.ToString());
				throw ee;
			} // END catch

			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", val);
			trace_logger.Exiting();
			return val;
		} // END GetVariable
		#endregion
	}
}
