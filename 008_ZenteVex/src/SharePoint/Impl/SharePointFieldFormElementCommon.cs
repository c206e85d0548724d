/*
 * A shared base for form elements tied to one SPField. It exposes the field's title, internal name
 * and type string, plus an optional value given at construction. Marshall reads the submitted form
 * value for the field under the key "svform_" plus the internal name. That key matches the input
 * name and id written by SharePointFieldFormElementGuidlImpl.GetMarkup. If a value was submitted,
 * Marshall appends it to the caller's list as an SVKeyValuePair.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using ZenteVex.SharePoint;

namespace ZenteVex.SharePoint.Impl {
  public class SharePointFieldFormElementCommon {
    private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

    private SPField field;
    /// <summary>
    /// Stays null when the single-argument constructor is used.
    /// </summary>
    private string value;

    public SharePointFieldFormElementCommon(SPField theField) {
      this.field = theField;
    }

    public SharePointFieldFormElementCommon(SPField theField, string theValue) {
      this.field = theField;
      this.value = theValue;
    }

    public string Name {
      get {
        return this.field.Title;
      }
    }

    public string InternalName {
      get {
	return this.field.InternalName;
      }
    }
    
    public string Type {
      get {
        return this.field.TypeAsString;
      }
    }

    public string Value {
      get {
        return this.value;
      }
    }

    protected SPField Field {
      get {
        return this.field;
      }
    }

    public virtual void Marshall(IKeyValuePairCollection theKeyValuePairs, IList theKeyValuePairList) {
      trace_logger.Entering();
      
      // For example, internal name "Title" gives the key "svform_Title".
      string theKey = "svform_" + this.Field.InternalName;
      
      string aValue = theKeyValuePairs.GetValue(theKey);
      
      if (logger.IsDebugEnabled) {
        logger.Debug("Key: {0}", theKey);
        logger.Debug("Value: {0}", aValue);
      }
      
      // Fields with no submitted value add nothing, so the list holds only submitted fields. An
      // empty string is still added.
      if (aValue != null) {
	// The pair stores the bare internal name, without the "svform_" prefix used for the lookup.
	SVKeyValuePair custom = new SVKeyValuePair(this.Field.InternalName, aValue);
	theKeyValuePairList.Add(custom);
      }

      trace_logger.Exiting();
    }
  }
}
