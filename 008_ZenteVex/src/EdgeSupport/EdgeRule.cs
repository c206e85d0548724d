/*
 * Immutable rule pairing an IP address and subnet mask, both held as long values, with a host
 * name; all three are set only in the constructor.
 */
namespace ZenteVex.EdgeSupport
{
	internal class EdgeRule
	{
		private long ipAddress;
		private long subnetMask;
		private string host;

		internal EdgeRule(long theIPAddress, long theSubnetMask, string theHost)
		{
			ipAddress = theIPAddress;
			subnetMask = theSubnetMask;
			host = theHost;
		}

		internal long IPAddress
		{
			get
			{
				return ipAddress;
			}
		}

		internal long SubnetMask
		{
			get
			{
				return subnetMask;
			}
		}

		internal string Host
		{
			get
			{
				return host;
			}
		}
	}
}
