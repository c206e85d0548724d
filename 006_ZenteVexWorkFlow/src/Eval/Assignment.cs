using System.Resources;
using System.Reflection;


namespace ZenteVex.WorkFlow.Eval
{
    /// <summary>
    /// A Assignment expression.  This class contains the
    /// the variable to assign, and the expression on the right hand side.
    /// </summary>
    public class Assignment : Expression
    {
        private static ResourceManager rm = new ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", Assembly.GetExecutingAssembly());

        private Expression variable;
        private Expression rhs;

        public Assignment(int line, int column, Expression variable, Expression rhs) 
        : base(ExpressionType.Assignment, line,column)
        {
            // The variable will always refer to a valid variable name, but not may have any meaning.
            this.variable = variable;
            
            // The rhs may be any kind of valid expression
            this.rhs = rhs;
        }

        public string ToString()
        {
            // Both children are printed through their own ToString.
            return "Assignment: [rhs: " + rhs + ", variable: " + variable + "]";
        }

        public Expression Rhs
        {
            get
            {
                return this.rhs;
            }
        }

        public Expression Variable
        {
            get
            {
                return this.variable;
            }
        }
    }
}
