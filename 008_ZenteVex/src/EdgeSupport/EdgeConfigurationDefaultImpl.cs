/*
 * Builds, from an XML file named by the "EdgeConfiguration" setting, a list of address rules that
 * map client IP ranges to host names, and serves two lookups from it. The constructor loads the
 * file once, keeps the parsed document and turns each /Edge/Rules/Rule into an EdgeRule with
 * numeric address and mask. GetEdgeHosts masks the request's client address against every rule and
 * returns the hosts of all matches. GetCredentials reads the kept document again to find login
 * data for one host. When the setting is empty, no rules are loaded and the document stays null.
 */
using System;
using System.Collections;
using System.Xml;
using System.Web;
using ZenteVex.SVCore;
using ZenteVex.Core;
using StructureMap;

namespace ZenteVex.EdgeSupport {

	[Pluggable("ZenteVex.EdgeSupport.EdgeConfigurationDefaultImpl", "")]
	public class EdgeConfigurationDefaultImpl : IEdgeConfiguration {

		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Kept after construction so GetCredentials can query the /Edge/Hosts section; null when
		/// no file was configured.
		/// </summary>
		private XmlDocument xmlDocument;
		/// <summary>
		/// EdgeRule entries in file order, which is also the order of hosts returned by
		/// GetEdgeHosts.
		/// </summary>
		private ArrayList rules = new ArrayList();

		//CONSTRUCTORS

		public EdgeConfigurationDefaultImpl() {
			IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			IConfiguration config = factory.GetConfiguration(null);
			string fileName = config.GetValue("EdgeConfiguration", "");
			if(fileName.Length > 0) {
				XmlDocument doc = new XmlDocument();
				// With no resolver, the loader does not fetch external DTDs or entities named in
				// the file.
				doc.XmlResolver = null;
				doc.Load(fileName);
				this.xmlDocument = doc;
				// Each Rule must carry IPAddress, SubnetMask and Host attributes; a missing one
				// leaves the indexer null and fails outside the try blocks.
				XmlNodeList ruleNodes = doc.SelectNodes("/Edge/Rules/Rule");
				foreach(XmlNode node in ruleNodes) {
					string ipAddress = node.Attributes["IPAddress"].Value;
					string subnetMask = node.Attributes["SubnetMask"].Value;
					string host = node.Attributes["Host"].Value;
					long numericIpAddress;
					try {
						numericIpAddress = this.ConvertAddress(ipAddress);
						// A zero result means the string did not have four parts; the exception
						// thrown here is caught by the catch below and wrapped a second time, so
						// construction stops on the first bad rule.
						if (numericIpAddress == 0) {
							logger.Error("The IP Address '"+ipAddress+"' is not valid.");
							throw new Exception("The IP Address '"+ipAddress+"' is not valid.");
						}
					}
					catch (Exception e) {
                        logger.Error("Exception thrown: {0}", e.ToString());
						throw new Exception("The IP Address '"+ipAddress+"' is not valid.", e);
					}
					long numericSubnetMask;
					try {
						numericSubnetMask = this.ConvertAddress(subnetMask);
						if (numericSubnetMask == 0) {
							logger.Error("The Subnet Mask '"+subnetMask+"' is not valid.");
							throw new Exception("The Subnet Mask '"+subnetMask+"' is not valid.");
						}
					}
					catch (Exception e) {
                        logger.Error("Exception thrown: {0}", e.ToString());
						throw new Exception("The Subnet Mask '"+subnetMask+"' is not valid.", e);
					}
					this.rules.Add(new EdgeRule(numericIpAddress, numericSubnetMask, host));
				}
			}
		}

		//PRIVATE METHODS

		private long ConvertAddress(string theAddressString) {
			// Returns 0 for anything without exactly four dot-separated parts, which the
			// constructor treats as invalid.
			string[] byteStrings = theAddressString.Split('.');
			if(byteStrings.Length != 4) {
				return 0;
			}
			// Convert.ToByte throws on non-numeric parts or values over 255.
			byte byte1 = Convert.ToByte(byteStrings[0]);
			byte byte2 = Convert.ToByte(byteStrings[1]);
			byte byte3 = Convert.ToByte(byteStrings[2]);
			byte byte4 = Convert.ToByte(byteStrings[3]);
			return (byte1 << 24) + (byte2 << 16) + (byte3 << 8) + byte4;
		}

		public string[] GetEdgeHosts(HttpRequest theRequest) {
			trace_logger.Entering();
			ArrayList returnList = new ArrayList();
			string addressAsString = theRequest.UserHostAddress;
			long address = this.ConvertAddress(addressAsString);
			if (logger.IsDebugEnabled) {
				logger.Debug("User Host Address: {0}", addressAsString);
				logger.Debug("Client Address: {0}", address);
			}
			foreach (EdgeRule rule in rules) {
				if (logger.IsDebugEnabled) {
					logger.Debug("About to check client address '{0}' with mask '{1}'.", address, rule.SubnetMask);
				}
				logger.Info("About to check client address against rule.");
				if ((address & rule.SubnetMask) == (rule.IPAddress & rule.SubnetMask)) {
					logger.Info("Rule matched.  Adding to return list.");
					returnList.Add(rule.Host);
				} else {
					logger.Info("Rule did NOT match.  Skipping.");
				}
				logger.Info("Checked client address against rule.");
			}
			trace_logger.Exiting();
			// Empty array, not null, when no rule matches or none are loaded.
			return (string[])returnList.ToArray(typeof(string));
		}

		/// <summary>
		/// Returns username, password and domain in that order for the first Host whose Url
		/// attribute equals theHost exactly, or null when there is no match, no host is given or no
		/// file was loaded.
		/// </summary>
		public string[] GetCredentials(string theHost) {
			string[] returnValue = null;
			if(theHost != null && theHost.Length > 0 && this.xmlDocument != null) {
				XmlNode hostNode = null;
				foreach (XmlNode candidate in this.xmlDocument.SelectNodes("/Edge/Hosts/Host")) {
					XmlAttribute urlAttribute = candidate.Attributes["Url"];
					if (urlAttribute != null && urlAttribute.Value == theHost) {
						hostNode = candidate;
						break;
					}
				}
				// The matched Host must carry all three attributes, or reading Value fails.
				if(hostNode != null) {
					returnValue = new string[3];
					returnValue[0] = hostNode.Attributes["Username"].Value;
					returnValue[1] = hostNode.Attributes["Password"].Value;
					returnValue[2] = hostNode.Attributes["Domain"].Value;
				}
			}
			return returnValue;
		}

	}
}
