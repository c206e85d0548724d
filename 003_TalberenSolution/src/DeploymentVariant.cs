/*
 * Abstract base for a configurable point in a solution: a readable summary and detail, a default
 * value, and the source kind stored as text. Subclasses supply GetSignature, the key
 * DeploymentProfile uses to match stored entries to scanned variants, so it must come out the same
 * for the same location on every scan.
 */
using System;

namespace Talberen.Solution
{
    public abstract class DeploymentVariant : GuidIdentifiableCommon, IDeploymentVariant
    {
        private string summary;
        private string detail;
        private string defaultValue;
        /// <summary>
        /// Subclasses pass DeploymentVariantSource names via ToString, so GetSource can parse them
        /// back.
        /// </summary>
        private string source;  // use DeploymentVariantSource enum

        public abstract string GetSignature();

        public DeploymentVariant()
        {
        }

        public DeploymentVariant(string theSummary,
                                 string theDetail,
                                 string theDefaultValue,
                                 string theSource)
        {
            summary = theSummary;
            detail = theDetail;
            defaultValue = theDefaultValue;
            source = theSource;
        }

        public string Summary
        {
          get
          {
            return summary;
          }

          set
          {
            summary = value;
          }
        }

        public string Detail
        {
          get
          {
            return detail;
          }

          set
          {
            detail = value;
          }
        }

        public string DefaultValue
        {
          get
          {
            return defaultValue;
          }

          set
          {
            defaultValue = value;
          }
        }

        public string Source
        {
          get
          {
            return source;
          }

          set
          {
            source = value;
          }
        }

        public string GetSummary()
        {
            return summary;
        }

        public string GetDetail()
        {
            return detail;
        }

        public string GetDefaultValue()
        {
            return defaultValue;
        }

        /// <summary>
        /// Trims, then parses case-sensitively. A name outside DeploymentVariantSource makes
        /// Enum.Parse throw ArgumentException, and a null source fails at Trim.
        /// </summary>
        public DeploymentVariantSource GetSource()
        {
            return (DeploymentVariantSource) Enum.Parse(typeof(DeploymentVariantSource), source.Trim());
        }
    }
}
