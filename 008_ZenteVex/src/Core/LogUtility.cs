/*
 * Turns key/value collections, hashtables, lists, string arrays, XML nodes, exceptions and data
 * tables into multi-line text for logs. Each static GetString overload writes into its own
 * StringWriter, closes it and returns the text, so calls share no state. Overloads without a label
 * pass a default name to a labelled overload.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Xml;

namespace ZenteVex.Core
{
	public class LogUtility
	{
		public LogUtility()
		{
		}

		public static string GetString( IKeyValuePairCollection theKeyValuePairCollection )
		{
			StringWriter sw = new StringWriter();
			// Each value of a key gets its own line, numbered from zero within that key; a null
			// key array or null value array adds nothing.
			string[] keys = theKeyValuePairCollection.GetKeys();
			if ( keys != null )
			{
				string[] values;
				foreach ( string s in keys )
				{
					values = theKeyValuePairCollection.GetValues( s );
					if ( values != null )
					{
						for ( int i = 0; i < values.Length; i++ )
						{
							sw.Write( "Key: " );
							sw.Write( s );
							sw.Write( " , Value #" );
							sw.Write( i );
							sw.Write( ": " );
							sw.Write( values[i] );
							sw.WriteLine( "" );
						}
					}
				}
			}
			sw.Close();
			// ToString still returns the written text after Close, because closing a StringWriter
			// keeps its buffer.
			return sw.ToString();
		}

		public static string GetString( Hashtable theHashtable )
		{
			StringWriter sw = new StringWriter();
			if ( theHashtable != null )
			{
				string s;
				object value;
				foreach ( object key in theHashtable.Keys )
				{
					s = "";
					value = theHashtable[key];
					// A null value prints as empty quotes, e.g. 'k' = ''; lines follow the
					// Hashtable's enumeration order, not insertion order.
					if ( value != null )
					{
						s = value.ToString();
					}
					sw.WriteLine( "'" + key + "' = '" + s + "'" );
				}
			}
			sw.Close();
			return sw.ToString();
		}

		public static string GetString( string theKey, Hashtable theHashtable )
		{
			StringWriter sw = new StringWriter();
			if ( theHashtable != null )
			{
				int i = 0;
				string s;
				object value;
				foreach ( object key in theHashtable.Keys )
				{
					s = "";
					value = theHashtable[key];
					if ( value != null )
					{
						s = value.ToString();
					}
					// The counter numbers entries in enumeration order, so key a with theKey Param
					// and value x gives a (Param #0) = 'x' first.
					sw.WriteLine( key + " (" + theKey + " #" + i.ToString() + ") = '" + s + "'" );
					++i;
				}
			}
			sw.Close();
			return sw.ToString();
		}

		public static string GetString( IList theList )
		{
			return GetString( "Value", theList );
		}

		public static string GetString( string theName, IList theList )
		{
			StringWriter sw = new StringWriter();
			if ( theList != null )
			{
				int i = 0;
				string s;
				foreach ( object o in theList )
				{
					s = "";
					if ( o != null )
					{
						s = o.ToString();
					}
					// Postfix increment labels the first element 0, e.g. Value 0: first.
					sw.WriteLine( theName + " " + i++ + ": " + s );
				}
			}
			sw.Close();
			return sw.ToString();
		}

		public static string GetString( string[][] theStrings )
		{
			return GetString( "Row", "Column", theStrings );
		}

		public static string GetString( string theName1, string theName2, string[][] theStrings )
		{
			StringWriter sw = new StringWriter();
			if ( theStrings != null )
			{
				for ( int i = 0; i < theStrings.Length; ++i )
				{
					string[] row = theStrings[i];
					for ( int j = 0; j < row.Length; ++j )
					{
						// Every cell gets its own line, e.g. the third cell of the second row
						// gives Row 1, Column 2: text.
						sw.WriteLine( theName1 + " " + i + ", " + theName2 + " " + j + ": " + row[j] );
					}
				}
			}
			sw.Close();
			return sw.ToString();
		}

		public static string GetString( string[] theStrings )
		{
			return GetString( "Value", theStrings );
		}

		public static string GetString( string theName, string[] theStrings )
		{
			StringWriter sw = new StringWriter();
			if ( theStrings != null )
			{
				for ( int i = 0; i < theStrings.Length; ++i )
				{
					sw.WriteLine( theName + " " + i + ": " + theStrings[i] );
				}
			}
			sw.Close();
			return sw.ToString();
		}

		public static string GetString( XmlNode theXmlNode )
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter xtw = new XmlTextWriter( sw );
			xtw.Formatting = Formatting.Indented;
			// WriteTo writes the node and its children as indented XML.
			theXmlNode.WriteTo( xtw );
			// Closing the XmlTextWriter flushes the XML into sw before sw is read.
			xtw.Close();
			return sw.ToString();
		}

		public static string GetString( Exception ex )
		{
			StringWriter sw = new StringWriter();
			sw.WriteLine( "Exception: " + ex.ToString() );
			Exception inner = ex.InnerException;
			int i = 1;
			// Walks the InnerException chain, numbering inner exceptions from 1, until one has no
			// inner exception.
			while ( inner != null )
			{
				sw.WriteLine( "Inner Exception " + i + ": " + inner.ToString() );
				inner = inner.InnerException;
				++i;
			}
			// FileLoadException also gets its file name, fusion log and message, written after the
			// whole chain.
			if ( ex is System.IO.FileLoadException )
			{
				sw.WriteLine( "File name: " + ( (System.IO.FileLoadException) ex ).FileName );
				sw.WriteLine( "Fusion log: " + ( (System.IO.FileLoadException) ex ).FusionLog );
				sw.WriteLine( "Message: " + ( (System.IO.FileLoadException) ex ).Message );
			}
			sw.Close();
			return sw.ToString();
		}

		public static string GetString( DataTable theDataTable )
		{
			StringWriter sw = new StringWriter();
			if ( theDataTable != null )
			{
				// WriteXml writes the table's rows as XML; a null table yields an empty string.
				theDataTable.WriteXml( sw );
			}
			sw.Close();
			return sw.ToString();
		}

		public static string GetString( DataSet theDataSet )
		{
			StringWriter sw = new StringWriter();
			if ( theDataSet != null )
			{
				theDataSet.WriteXml( sw );
			}
			sw.Close();
			return sw.ToString();
		}
	}
}
