/*
 * A read-only IKeyValuePairCollection view of one SharePoint list item. A key is a field's
 * internal name, optionally preceded by the prefix, which is stripped before lookup. The field is
 * found by its internal name, and the item value is read through the field's title. The view lists
 * no keys.
 */
using System;
using ZenteVex.Core;
using Microsoft.SharePoint;

namespace ZenteVex.SharePoint.Impl {
  class KeyValuePairCollectionSPListImpl : IKeyValuePairCollection {

    private SPListItem listItem;
    private String prefix;

    public KeyValuePairCollectionSPListImpl(SPListItem theListItem, String thePrefix) {
      this.listItem = theListItem;
      this.prefix = thePrefix;
    }

    public String[] GetValues(String theKey) {
      return new String[] { this.GetValue(theKey) };
    }

    public String GetValue(String theKey) {
      string aValue = null;
      // With prefix "svform_", the key "svform_Status" is looked up as "Status". A null key with a
      // non-null prefix throws here, outside the try.
      if (this.prefix != null && theKey.StartsWith(this.prefix)) {
        theKey = theKey.Substring(this.prefix.Length);
      }

      // Any failure, such as an internal name that is not a field of the list, makes the method
      // return null.
      try {
        SPField aField = this.listItem.ParentList.Fields.GetFieldByInternalName(theKey);
        if (aField != null && this.listItem[aField.Title] != null) {
          aValue = this.listItem[aField.Title].ToString();
        }
      } catch (Exception) {
        // Ignore.
      }
      
      return aValue;
    }

    public string GetFormattedValue(string theKey) {
      string aValue = null;
      if (this.prefix != null && theKey.StartsWith(this.prefix)) {
        theKey = theKey.Substring(this.prefix.Length);
      }

      try {
        SPField aField = this.listItem.ParentList.Fields.GetFieldByInternalName(theKey);
        if (aField != null && this.listItem[aField.Title] != null) {
          // Unlike GetValue, which uses ToString on the raw value, this returns the field's own
          // text rendering of the value.
          aValue = aField.GetFieldValueAsText(this.listItem[aField.Title]);
        }
      } catch (Exception) {
        // Ignore.
      }
      
      return aValue;
    }

    public String[] GetKeys() {
      // Because the key list is empty, the KeyValuePairCollectionHashtableImpl copy constructor
      // copies nothing from this view.
      return new String[0];
    }

  }
}
