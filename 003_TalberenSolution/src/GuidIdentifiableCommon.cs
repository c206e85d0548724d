/*
 * Gives each object a Guid identity, generated on construction and replaceable through Id, and
 * bases equality and hashing on it alone. Two instances with the same Id are equal whatever their
 * other fields hold. Changing Id on an object already stored in a hashed collection leaves it
 * under the old hash.
 */
using System;

namespace Talberen.Solution
{
    public class GuidIdentifiableCommon
    {
        private Guid id;

        public GuidIdentifiableCommon()
        {
            id = Guid.NewGuid();
        }

        /// <summary>
        /// Browsable(false) keeps Id out of property grids.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public Guid Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public override bool Equals(object obj)
        {
          bool blnRetVal = false;
         
          // Any object that is not a GuidIdentifiableCommon, null included, is unequal.
          if (obj is GuidIdentifiableCommon)
          {
            blnRetVal = ((GuidIdentifiableCommon)obj).id.Equals(this.id);
          }

          return blnRetVal;
        }

        public override int GetHashCode()
        {
          return id.GetHashCode();
        }
    }
}
