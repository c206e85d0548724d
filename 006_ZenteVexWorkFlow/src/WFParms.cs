namespace ZenteVex.WorkFlow
{
	using System;
	using System.Collections;
	using System.Resources;

  /// <summary>
  /// This is just a class to parse and verify the Parms of the Plugins
  /// </summary>
  public class WFParms 
  {
        /// <summary>
        /// This creates the Hashtable of name/value pairs of parameters 
        /// </summary>
        private Hashtable _parms;

        /// <summary>
        /// This parses and validates the incoming string 
        /// </summary>
        public WFParms() {
            _parms = new Hashtable();
        }

        /// <summary>
        /// This takes the presumed validated parameter list and
        /// parses it into the expects name value pair list for each attribute
        /// or the validation will ensure that the parameter is valid
        /// </summary>
        /// <param name="parms">The incoming parameter list (the format is: 
        ///                     "name=value; ; name2=value2" or "name; name2 = value2" 
        ///                      if value is null and the value is not required)</param>
        /// <param name="valRequired">If we need to validate the value requirement (the value must be there or not)</param>
        /// <example>If the parameter list is: "a; b=3; c; d=4" 
        ///          then the function will throw an exception cause 'a' doesnt have a
        ///          value and it's required
        ///
        ///           If the parameter list is "a; b=3; c; d=5" and values are not required then the function
        ///           will _parms.put("a", null); _param.push("b", "3"); _parms.put("c", null)
        ///           _parms.put("d", "5")</example>
        public void parse( string parms, bool valRequired ) {
            if( parms == null || parms.Length == 0 )
            {
                return;
            }
            char[] split1 = { ';' };
            char[] split2 = { '=' };

            // Empty pieces between semicolons, as in "a; ; b", are skipped after trimming.
            foreach( string arg2 in parms.Split( split1 ) )
            {
                string arg = arg2;
                arg = arg.Trim();
                if( arg != null && arg.Length != 0 )
                {
                    string[] splits = arg.Split( split2 );

                    // Only a piece with exactly one '=' counts as a name and value; "a=b=c" is
                    // treated as a missing value.
                    if( splits.Length == 2 )
                    {
                        // Hashtable.Add throws on a repeated name, so each name may appear only
                        // once.
                        _parms.Add( splits[0].Trim(), splits[1].Trim() );
                    }
                    else
                    {
                        if( valRequired )
                        {
                            // The message contains the whole parameter string, not just the piece
                            // that failed.
                            string msg = string.Format( rm.GetString( "WFParms.MissingParameter" ), 
                                                        parms );
                            throw new Exception( msg );
                        }
                        // The name is kept with a null value, so getParm returns null both for
                        // this name and for one never given.
                        _parms.Add( splits[0].Trim(), null );
                    }
                }
            }
        }

        /// <summary>
        /// This gets the value for the named parameter
        /// </summary>
        /// <param name="key">The Name of the parameter</param>
        /// <returns></returns>
        public string getParm( string key ) {
            return _parms[key] as string;
        }

        /// <summary>
        /// This gets all the names of the parameters in use
        /// </summary>
        /// <returns>An array of names of the parmeters</returns>
        public string[] getKeys() {
            string[] rkeys = new string[_parms.Count]; 
            int i = 0;
            
            // Hashtable keys come back in no set order, so the names need not follow their order
            // in the parsed string.
            foreach( object obj in _parms.Keys ) {
                rkeys[i++] = (string) obj;
            }
            return rkeys;
        }

        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager(
                                                            "ZenteVex.WorkFlow.WorkFlowDef", 
                                                             System.Reflection.Assembly.GetExecutingAssembly());

  }
}
