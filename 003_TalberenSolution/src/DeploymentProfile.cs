/*
 * Stores one deployment profile: a value for each deployment variant, a list of per-script
 * settings, and the checks run over them. Values live in two index-aligned lists, entries and
 * variants (signature strings), while variantsToEntries maps each signature to its entry for
 * lookups. The map is private, so XmlSerializer does not save it. DeserializationSetup rebuilds it
 * from the lists and must run before lookups on a profile whose lists were filled from outside.
 * Load reconciles stored entries with a fresh scan, and UpdateScriptCollection and
 * UpdateScriptVariant move data between the profile and script objects. Validate and
 * HasSAPProduction then inspect the result.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Serialization;

namespace Talberen.Solution
{
    /// <summary>
    /// Lets XmlSerializer write and read these concrete types where they appear inside the untyped
    /// ArrayList members.
    /// </summary>
    [XmlInclude(typeof(DeploymentProfileScript))]
    [XmlInclude(typeof(DeploymentProfileEntry))]
    [XmlInclude(typeof(DeploymentVariant))]
  public class DeploymentProfile : GuidIdentifiableCommon, IDeploymentProfile
  {
    private string name;
    private string description;
    /// <summary>
    /// Checked by Validate only in enterprise mode and only when the profile holds at least one
    /// script.
    /// </summary>
    private string _central;

    /// <summary>
    /// Parallel to variants: entries[i] is the DeploymentProfileEntry for the signature
    /// variants[i]. Every add or remove below touches both lists at the same index.
    /// </summary>
    private ArrayList entries = new ArrayList();
    /// <summary>
    /// Holds signature strings from IDeploymentVariant.GetSignature, not variant objects.
    /// </summary>
    private ArrayList variants = new ArrayList();
   
    // ArrayList of DeploymentProfileScript
    private ArrayList _scriptCollections = new ArrayList();


    /// <summary>
    /// Signature to entry lookup used by GetValue, GetEntry, Load and Validate. It is not
    /// serialized; DeserializationSetup rebuilds it from the two lists.
    /// </summary>
    private Hashtable variantsToEntries = new Hashtable();

    /// <summary>
    /// Parameterless constructor required by XmlSerializer; leaves name, description and central
    /// null.
    /// </summary>
    public DeploymentProfile()
    {
    }

    public DeploymentProfile(string theName, string theDescription)
    {
      name = theName;
      description = theDescription;
    }

    public string Name
    {
      get
      {
        return name;
      }

      set
      {
        name = value;
      }
    }

    public string Description
    {
      get
      {
        return description;
      }

      set
      {
        description = value;
      }
    }

    /// <summary>
    /// Replacing Entries or Variants does not touch variantsToEntries, so both lists must stay
    /// index-aligned and DeserializationSetup must run afterwards.
    /// </summary>
    public ArrayList Entries
    {
      get
      {
        return entries;
      }

      set
      {
        entries = value;
      }
    }

    public ArrayList Variants
    {
      get
      {
        return variants;
      }

      set
      {
        variants = value;
      }
    }

    public string Central
    {
      get
      {
        return _central;
      }

      set
      {
        _central = value;
      }
    }
    
    /// <summary>
    /// ArrayList of DeploymentProfileScript
    /// </summary>
    public ArrayList ScriptCollections
    {
        get
        {
            return _scriptCollections;
        }
        set
        {
            _scriptCollections = value;
        }
    }

    public string GetName()
    {
      return name;
    }

    public override string ToString()
    {
      return name;
    }

    public string GetDescription()
    {
      return description;
    }

    public string GetCentral()
    {
      return _central;
    }
  
    /// <summary>
    /// Starts from the variant's default and overrides it with the stored value when the signature
    /// is mapped. An entry marked Deleted still wins, because disposition is not checked.
    /// </summary>
    public string GetValue(IDeploymentVariant theVariant)
    {
        string theRetVal = theVariant.GetDefaultValue();

        DeploymentProfileEntry theEntry = (DeploymentProfileEntry)variantsToEntries[theVariant.GetSignature()];
        if (theEntry != null)
        {
            theRetVal = theEntry.GetValue();
        }

        return theRetVal;
    }

    /// <summary>
    /// Returns null when the signature has no entry, since the Hashtable indexer yields null for a
    /// missing key.
    /// </summary>
    public IDeploymentProfileEntry GetEntry(IDeploymentVariant theVariant)
    {
      return (IDeploymentProfileEntry) variantsToEntries[theVariant.GetSignature()];
    }

    /// <summary>
    /// Returns entries in list order, including ones marked Deleted. ArrayList.ToArray throws
    /// InvalidCastException if any element does not implement IDeploymentProfileEntry.
    /// </summary>
    public IDeploymentProfileEntry[] GetEntries()
    {
      return (IDeploymentProfileEntry[]) entries.ToArray(typeof(IDeploymentProfileEntry));
    }

    /// <summary>
    /// Removes the mapping and every list position holding the signature. The loop runs backwards
    /// so that RemoveAt does not shift indexes not yet visited: variants [A,B,A] minus A visits 2
    /// (removed), 1, 0 (removed) and leaves [B].
    /// </summary>
    public void DeleteEntry(IDeploymentVariant theVariant)
    {
      variantsToEntries.Remove(theVariant.GetSignature());
            for (int i = variants.Count - 1; i >= 0; i--)
            {
                if (theVariant.GetSignature().Equals(variants[i]))
                {
                    variants.RemoveAt(i);
                    entries.RemoveAt(i);
                }
            }
    }

    /// <summary>
    /// Reconciles stored entries with a freshly scanned set of variants. Example: stored {A,B} and
    /// scanned {B,C} gives C a new Current entry with its default, leaves B's value alone and marks
    /// A Deleted.
    /// </summary>
    public void Load(IDeploymentVariant[] theVariants)
    {
      // Starts as every stored signature; each one seen in theVariants is removed, and whatever
      // remains afterwards was not found by the scan.
      Hashtable manifest = new Hashtable();

      // copy our signatures to construct the manifest before
      // we add entries for new variants.

      foreach(string theSignature in variants)
      {
        manifest[theSignature] = 1;
      }

      foreach(IDeploymentVariant theVariant in theVariants)
      {
        // A signature with no entry is new: it gets a Current entry holding the variant's default,
        // appended to both lists.
        if (variantsToEntries[theVariant.GetSignature()] == null) // general case, a new variant
        {
          DeploymentProfileEntry theEntry = new DeploymentProfileEntry(DeploymentProfileEntryDisposition.Current, theVariant.GetDefaultValue());
          variantsToEntries[theVariant.GetSignature()] = theEntry;
          entries.Add(theEntry);            
          variants.Add(theVariant.GetSignature());
        }
        else
        {  // variant is in the hash because it was scanned on previous deployments
          DeploymentProfileEntry theEntry = (DeploymentProfileEntry) variantsToEntries[theVariant.GetSignature()];
          // A returning variant whose entry was marked Deleted gets a fresh Current entry with the
          // default value, so its earlier value is discarded. The new pair is appended while the
          // old pair stays in the lists.
          if (theEntry.Disposition == DeploymentProfileEntryDisposition.Deleted)
          {
            // reset the entry deleted
            DeploymentProfileEntry newEntry = new DeploymentProfileEntry(DeploymentProfileEntryDisposition.Current, theVariant.GetDefaultValue());
            variantsToEntries[theVariant.GetSignature()] = newEntry;
            entries.Add(newEntry);            
            variants.Add(theVariant.GetSignature());
            // Remove the variant from the manifest since it is in the current set its not deleted.
            manifest.Remove(theVariant.GetSignature());
          }
          else
          { 
            // A live stored entry keeps its value and is only struck from the manifest.
            manifest.Remove(theVariant.GetSignature());
          }
        }
      }

      // The map must hold every stored signature here, as the entry is dereferenced without a null
      // check. A variant already marked Deleted is simply marked again.
      foreach(string theVariantKey in manifest.Keys)
      {
        // Set the deletion flag on all variants that remain in the manifest
        DeploymentProfileEntry theEntry = (DeploymentProfileEntry) variantsToEntries[theVariantKey];
        theEntry.Disposition = DeploymentProfileEntryDisposition.Deleted;
      }
    }

    public DeploymentProfileScript[] GetScripts()
    {
        return (DeploymentProfileScript[])_scriptCollections.ToArray(typeof(DeploymentProfileScript));
    }

    /// <summary>
    /// For each stored script, splits SapServerName and copies the parts, the system-post flag and
    /// the user name onto the script object of the same name. Names match ignoring case, and
    /// scripts with no match are left unchanged.
    /// </summary>
    public void UpdateScriptCollection(List<TransactionScript> transactionScripts, List<QueryScript> queryScripts)
    {
        foreach (DeploymentProfileScript _script in _scriptCollections)
        {
            string _SAPServer = _script.SapServerName;
            // Takes the text between ':' and '-' and the text after '-'. For "ServerIp:800-20",
            // IndexOf(':') is 8 and IndexOf('-') is 12, so _client is Substring(9, 3) = "800" and
            // _group is Substring(13, 2) = "20". A null value, or one without both separators,
            // makes Substring throw.
            string _client = _SAPServer.Substring(_SAPServer.IndexOf(':') + 1, _SAPServer.IndexOf("-") - _SAPServer.IndexOf(':') - 1);
            string _group = _SAPServer.Substring(_SAPServer.IndexOf('-') + 1, _SAPServer.Length - _SAPServer.IndexOf('-') - 1);

            ITalberenScript _currentScript = null;
            // Transaction searches the transaction list; any other source searches the query list.
            if (_script.Source == DeploymentVariantSource.Transaction)
            {
                _currentScript = transactionScripts.Find(l => string.Compare(l.ScriptName, _script.ScriptName, StringComparison.InvariantCultureIgnoreCase) == 0);
            }
            else
            {
                _currentScript = queryScripts.Find(l => string.Compare(l.ScriptName, _script.ScriptName, StringComparison.InvariantCultureIgnoreCase) == 0);
            }
            if (_currentScript != null)
            {
                _currentScript.SapServer = _client;
                _currentScript.SapClient = _group;
                _currentScript.SystemPostOrDelegate = _script.IsSystemPost;
                _currentScript.SystemPostUserName = _script.UserName;
            }
        }      
    }
    /// <summary>
    /// Refreshes the stored entry of each web service variant with the WsdlUrl of its script. The
    /// exact-type test skips every other variant kind, including subclasses of the web service
    /// type.
    /// </summary>
    public void UpdateScriptVariant(List<TransactionScript> transactionScripts, List<QueryScript> queryScripts, IDeploymentVariant[] theVariants)
    {
        for (int k = 0; k < theVariants.Length; k++)
        {
            IDeploymentVariant theVariant = theVariants[k];
            if (theVariant.GetType() == typeof(DeploymentVariantExecutorWorkflowTalberenWebServiceImpl))
            {
                // The web service scanner stores the script name as the variant's summary.
                object scriptName = theVariant.GetSummary();
                // A null summary becomes empty, which ends in neither ".txr" nor ".qsq" and so
                // finds no script.
                scriptName = scriptName != null ? scriptName : string.Empty;

                ITalberenScript _currentScript = null;
                // The extension picks the list: ".txr" searches transaction scripts and ".qsq"
                // searches query scripts, both ignoring case.
                if (scriptName.ToString().ToLower().EndsWith(".txr"))
                {
                    _currentScript = transactionScripts.Find(l => string.Compare(l.ScriptName, scriptName.ToString(), StringComparison.InvariantCultureIgnoreCase) == 0);
                }
                else if (scriptName.ToString().ToLower().EndsWith(".qsq"))
                {
                    _currentScript = queryScripts.Find(l => string.Compare(l.ScriptName, scriptName.ToString(), StringComparison.InvariantCultureIgnoreCase) == 0);
                }

                if (_currentScript != null)
                {
                    // Read before the map is overwritten so its list position can be found.
                    DeploymentProfileEntry _existingStoredEntry = (DeploymentProfileEntry)GetEntry(theVariant);
                    DeploymentProfileEntry modifiedEntry = new DeploymentProfileEntry(DeploymentProfileEntryDisposition.Current, _currentScript.WsdlUrl);

                    variantsToEntries[theVariant.GetSignature()] = modifiedEntry;
                    if (_existingStoredEntry != null)
                    {
                        // Replaced at the same index so variants stays aligned. IndexOf compares
                        // by reference, since DeploymentProfileEntry does not override Equals.
                        entries[entries.IndexOf(_existingStoredEntry)] = modifiedEntry;
                    }
                    else
                    {
                        // A variant with no prior entry is appended to both lists together.
                        entries.Add(modifiedEntry);
                        variants.Add(theVariant.GetSignature());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Compares names case-insensitively through ToLower and returns false for an empty collection.
    /// </summary>
    public bool IsScriptExist(string theName)
    {
        bool blRetVal = false;
        foreach (DeploymentProfileScript _script in _scriptCollections)
        {
            if (_script.ScriptName.ToLower() == theName.ToLower())
            {
                blRetVal = true;
            }
        }
        return blRetVal;
    }
    
    /// <summary>
    /// Collects every problem instead of stopping at the first, and returns false if any was found.
    /// The error list is always created, even when validation passes.
    /// </summary>
    public bool Validate(out List<string> pstrErrorList, bool pblnIsEnterpriseMode, IDeploymentVariant[] theVariants)
    {
        bool retVal = true;
        pstrErrorList = new List<string>();

        foreach (IDeploymentVariant theVariant in theVariants)
        {
            // Only variants whose summary is "Sharepoint Site", in any letter case, have their
            // value checked.
            if (theVariant.GetSummary().Equals("Sharepoint Site", StringComparison.InvariantCultureIgnoreCase))
            {
                try
                {
                    DeploymentProfileEntry entry = (DeploymentProfileEntry)variantsToEntries[theVariant.GetSignature()];
                    if ((entry != null) && (entry.Disposition != DeploymentProfileEntryDisposition.Deleted))
                    {
                        // The default deployment profile is exempt from the URL check.
                        if (Id != SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID)
                        {
                            string ss = entry.Value;
                            Uri myUri = new Uri(ss);
                        }
                    }
                }
                catch (Exception e)
                {
                    pstrErrorList.Add("Invalid SharePoint Site. " + e.Message);
                    retVal = false;
                }
            }
        }

        // The enterprise checks run only in enterprise mode and only when scripts exist.
        if ((pblnIsEnterpriseMode) && (_scriptCollections.Count > 0))
        {
            if (string.IsNullOrEmpty(Central))
            {
                pstrErrorList.Add("Deployment Profile : " + name + ", Missing Parameter: CENTRAL Url");
                retVal = false;
            }
            foreach (DeploymentProfileScript _script in _scriptCollections)
            {
                if (string.IsNullOrEmpty(_script.SapServerName))
                {
                    pstrErrorList.Add("Deployment Profile : " + name + ", Missing Parameter : " + _script.ScriptName + " - SAP Server.");
                    retVal = false;
                }
                // A system-post script needs a user name.
                if ((_script.IsSystemPost) && (string.IsNullOrEmpty( _script.UserName)))
                {
                    pstrErrorList.Add("Deployment Profile : " + name + ", Missing Parameter : " + _script.ScriptName + " - System post User Name.");
                    retVal = false;
                }
            }
        }
        return retVal;
    }
    /// <summary>
    /// True when any script's server string starts with "production" before its first ':' in any
    /// case. For example, "Production:800-20" yields "production".
    /// </summary>
    public bool HasSAPProduction()
    {
        bool retVal = false;
        string _serverType;
        foreach (DeploymentProfileScript _script in _scriptCollections)
        {

            // A null or empty server name becomes empty and never matches. A non-empty value
            // without ':' makes Substring(0, -1) throw.
            _serverType = !string.IsNullOrEmpty( _script.SapServerName) ? 
                _script.SapServerName.Substring(0, _script.SapServerName.IndexOf(':')).ToLower() : string.Empty ;

            if (_serverType.Equals("production"))
            {
                retVal = true;
                break;
            }
        }
        return retVal;
    }


    /// <summary>
    /// Rebuilds the lookup map from the parallel lists. A signature listed twice ends up mapped to
    /// its later entry. entries must hold at least as many items as variants, or the indexer
    /// throws.
    /// </summary>
    internal void DeserializationSetup()
    {
        for (int i = 0, iMax = variants.Count; i < iMax; i++)
        {
            variantsToEntries[variants[i]] = entries[i];
        }
    }

    /// <summary>
    /// Signature-based lookup; returns null when the signature is absent.
    /// </summary>
    internal IDeploymentProfileEntry GetEntry(string theSignature)
    {
      return (IDeploymentProfileEntry)variantsToEntries[theSignature];
    }
  }
}
