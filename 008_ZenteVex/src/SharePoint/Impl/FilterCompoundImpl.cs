/*
 * Combines a list of child IWorkflowFilter objects into one filter that matches a row when all
 * children match (AND) or when any child matches (OR), and renders the same combination as a
 * parenthesised SQL expression. The operator is fixed at construction and defaults to AND. XOR and
 * any other value fall to the default branch and throw in both DoMatch and ReturnSqlExpression.
 * Children may themselves be compound filters, so conditions nest into trees, with each level
 * adding its own parentheses.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;

using ZenteVex.Model;
using System.Resources;
using System.Reflection;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
    public class FilterCompoundImpl : IWorkflowFilter
    {
        /// <summary>
        /// Supplies the localised message for the unsupported-operator exception.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        public const int AND = 1;
        public const int OR = 2;
        public const int XOR = 3;

        /// <summary>
        /// The list of child filters; each element is cast to IWorkflowFilter during iteration. The
        /// constructor stores the list it receives by reference.
        /// </summary>
        private IList delegates;
        

        private int type;

        public FilterCompoundImpl(IList theDelegates)
        {
            delegates = theDelegates;
            type = AND;
        }

        public FilterCompoundImpl(IList theDelegates, int theType)
        {
            delegates = theDelegates;
            type = theType;
        }

        public bool DoMatch(IKeyedCollection theRow)
        {
            bool theReturn;

            switch (type)
            {
                case AND:
                    theReturn = DoMatchAnd(theRow);
                    break;
                case OR:
                    theReturn = DoMatchOr(theRow);
                    break;
                default:
                    throw new Exception(rm.GetString("SharePoint.Impl.FilterCompoundImpl.UnsupportedType"));
            }

            return theReturn;
        }

        /// <summary>
        /// Stops at the first child that fails; an empty list yields true.
        /// </summary>
        private bool DoMatchAnd(IKeyedCollection theRow)
        {
            bool theReturn = true;

            foreach (IWorkflowFilter theFilter in delegates)
            {
                if (!theFilter.DoMatch(theRow))
                {
                    theReturn = false;
                    break;
                }
            }

            return theReturn;
        }

        /// <summary>
        /// Stops at the first child that matches; an empty list yields false.
        /// </summary>
        private bool DoMatchOr(IKeyedCollection theRow)
        {
            bool theReturn = false;

            foreach (IWorkflowFilter theFilter in delegates)
            {
                if (theFilter.DoMatch(theRow))
                {
                    theReturn = true;
                    break;
                }
            }

            return theReturn;
        }

        /// <summary>
        /// Returns the same list instance that was given to the constructor.
        /// </summary>
        internal IList Delegates
        {
            get
            {
                return delegates;
            }
        }

        #region IWorkflowFilter Members


        /// <summary>
        /// Joins the child expressions with the operator, adding a separator only once the result
        /// is non-empty. For example, '(a = 1)' and '(b = 'x')' under AND give '((a = 1) AND (b =
        /// 'x'))'. An empty delegate list returns an empty string with no parentheses.
        /// </summary>
        public string ReturnSqlExpression()
        {
            string theReturn = "";
            switch (type)
            {
                case AND:
                    foreach (IWorkflowFilter theFilter in delegates)
                    {
                        if (!String.IsNullOrEmpty(theReturn))
                            theReturn += " AND ";
                        theReturn += theFilter.ReturnSqlExpression();
                    }
                    break;
                case OR:
                    foreach (IWorkflowFilter theFilter in delegates)
                    {
                        if (!String.IsNullOrEmpty(theReturn))
                            theReturn += " OR ";
                        theReturn += theFilter.ReturnSqlExpression();
                    }
                    break;
                default:
                    throw new Exception(rm.GetString("SharePoint.Impl.FilterCompoundImpl.UnsupportedType"));
            }

            if (!String.IsNullOrEmpty(theReturn))
                theReturn = "(" + theReturn + ")";
            return theReturn;
        }
        #endregion
    }
}
