/*
 * Base type for parsed expressions that records where in the source an expression came from and
 * which ExpressionType it is; the three values are set once by the constructor and exposed only
 * through read-only properties.
 */
using System.Resources;

namespace ZenteVex.WorkFlow.Eval
{
    /// <summary>
    /// The base class for all Epression types.  This class should
    /// provide an interface to all subclass. 
    /// </summary>
    public class Expression
    {
        /// <summary>
        /// Subclasses pass their own kind here, as Assignment does with ExpressionType.Assignment.
        /// </summary>
        public Expression(ExpressionType expType, int line, int column)
        {
            this.line = line;
            this.column = column;
            this.expType = expType;
        }

        public string ToString() {
            return "Expression: [line: " + line + ", column: " + column + ", expression type: " + expType + "]";
        }

        public int Column
        {
            get
            {
                return column;
            }
        }

        public int Line
        {
            get
            {
                return line;
            }
        }

        public ExpressionType ExpType
        {
            get
            {
                return expType;
            }
        }

        private int line;
        private int column;
        private ExpressionType expType;

    }
}
