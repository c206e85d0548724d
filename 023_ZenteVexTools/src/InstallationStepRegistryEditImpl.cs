/*
 * Records an installation in the local-machine registry under Software\ZenteVex and can undo it.
 * Install picks one of three paths from the CurrentVersion value. With no CurrentVersion, it
 * creates the version subkey and stores settings, admin values from the web-site step and an
 * encrypted license blob. With a different CurrentVersion, it copies that version's values into a
 * new subkey, repoints CurrentVersion and deletes the old subkey. With a matching CurrentVersion,
 * it appends a numbered web identifier and config file pair. Dry run only logs, and Uninstall
 * deletes the tree only when this object ran the clean-install path.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ZenteVex.Tools
{
	public class InstallationStepRegistryEditImpl : IInstallationStep
	{
		string version;
		string installDirectory;
		string configFile;
		string webIdentifier;
		/// <summary>
		/// When non-null, its Port and Identifier are written as AdminPort and AdminIdentifier;
		/// when null, those values are skipped.
		/// </summary>
		InstallationStepCreateWebSiteImpl step;
		/// <summary>
		/// Set true only at the end of a clean install, so Uninstall does nothing after a run that
		/// migrated or appended entries, unless the property is set by hand.
		/// </summary>
		bool zenteVexEntryAdded = false;
		/// <summary>
		/// 45 days × 86,400 seconds × 10,000,000 ticks per second = 38,880,000,000,000 ticks.
		/// </summary>
		static readonly long fortyFiveDaysInTicks = 38880000000000L;
		bool dryRun = false;

		public InstallationStepRegistryEditImpl()
		{

		}

		/// <summary>
		/// Chains to the full constructor with dry run off.
		/// </summary>
		public InstallationStepRegistryEditImpl(string theVersion, string theInstallDirectory,
			string theConfigFile, string theWebIdentifier, InstallationStepCreateWebSiteImpl theStep)
			: this(theVersion, theInstallDirectory, theConfigFile, theWebIdentifier, theStep, false)
		{

		}

		public InstallationStepRegistryEditImpl(string theVersion, string theInstallDirectory,
			string theConfigFile, string theWebIdentifier, InstallationStepCreateWebSiteImpl theStep,
			bool isDryRun)
		{
			this.version = theVersion;
			this.installDirectory = theInstallDirectory;
			this.configFile = theConfigFile;
			this.webIdentifier = theWebIdentifier;
			this.step = theStep;
			this.dryRun = isDryRun;
		}

		public bool ZenteVexEntryAdded
		{
			get { return zenteVexEntryAdded; }
			set { zenteVexEntryAdded = value; }
		}

		public string Version
		{
			get { return version; }
			set { version = value; }
		}

		public string InstallDirectory
		{
			get { return installDirectory; }
			set { installDirectory = value; }
		}

		public string WebIdentifier
		{
			get { return webIdentifier; }
			set { webIdentifier = value; }
		}

		public void Install(TextWriter theLog)
		{
			// Opened writable because, on the clean-install path, an existing key is reused to set
			// CurrentVersion; null when the key does not exist.
			Microsoft.Win32.RegistryKey softwareKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ZenteVex", true);
			if (dryRun == false)
			{
				// A key without CurrentVersion is handled like a missing key, so an existing key
				// with no version gets the full clean-install writes.
				if ((softwareKey == null) || (softwareKey.GetValue("CurrentVersion") == null)) // if this is a clean install
				{
					theLog.WriteLine("About to create keys.");
					Microsoft.Win32.RegistryKey zenteVexKey = null;
					if (softwareKey == null)
					{
						zenteVexKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\ZenteVex");
						theLog.WriteLine("Created ZenteVex key.");
					}
					else
					{
						zenteVexKey = softwareKey;
					}
					// CreateSubKey opens the subkey when it already exists, so leftover values
					// under this version stay and are overwritten one by one.
					Microsoft.Win32.RegistryKey versionKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\ZenteVex\\" + version);
					theLog.WriteLine("Created version number key.");
					zenteVexKey.SetValue("CurrentVersion", version);
					theLog.WriteLine("Set CurrentVersion.");
					versionKey.SetValue("InstallDirectory", installDirectory);
					theLog.WriteLine("Set InstallDirectory.");
					versionKey.SetValue("ConfigFile", configFile);
					theLog.WriteLine("Set ConfigFile.");
					versionKey.SetValue("WebIdentifier", webIdentifier);
					theLog.WriteLine("Set WebIdentifier.");

					if (this.step != null)
					{
						versionKey.SetValue("AdminPort", step.Port.ToString());
						theLog.WriteLine("Set AdminPort.");
						versionKey.SetValue("AdminIdentifier", step.Identifier.ToString());
						theLog.WriteLine("Set AdminIdentifier.");
					}

					RijndaelManaged RMCrypto = new RijndaelManaged();

					//encrypt the license using these keys
					ASCIIEncoding ASCIIenc = new ASCIIEncoding();
					byte[] key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");
					// CreateEncryptor takes the cipher key first and the IV second, so the ASCII
					// bytes of the string are the key and the decoded Base64 bytes are the IV.
					ICryptoTransform encryptor = RMCrypto.CreateEncryptor(ASCIIenc.GetBytes("<license-key-placeholder>"), key);

					MemoryStream msEncrypt = new MemoryStream();
					CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);

					StringWriter s = new StringWriter();
					XmlTextWriter w = new XmlTextWriter(s);
					w.WriteStartElement("license");
					w.WriteElementString("version", "3.0.0");
					w.WriteElementString("company", "ABC");
					// Stored as a raw local-time tick count: a current value of T becomes T +
					// 38,880,000,000,000.
					w.WriteElementString("expiration", (DateTime.Now.Ticks + fortyFiveDaysInTicks).ToString());
					w.WriteElementString("hostname", Environment.MachineName);
					w.WriteEndElement();
					w.Close();
					byte[] barray = ASCIIenc.GetBytes(s.ToString());
					csEncrypt.Write(barray, 0, barray.Length);
					// FlushFinalBlock pads and writes the last block; without it ToArray would
					// lack the tail of the ciphertext.
					csEncrypt.FlushFinalBlock();
					byte[] encryptedlicense = msEncrypt.ToArray();

					// A byte array is stored as a binary registry value.
					versionKey.SetValue("Imp", encryptedlicense);
					theLog.WriteLine("Set Imp.");

					// Fills slot 0 of the numbered WebIdentifierN/ConfigFileN list that the
					// matching-version path extends.
					versionKey.SetValue("ConfigFile0", configFile);
					theLog.WriteLine("Set ConfigFile0.");
					versionKey.SetValue("WebIdentifier0", webIdentifier);
					theLog.WriteLine("Set WebIdentifier0.");

					versionKey.Close();

					zenteVexKey.Close();

					zenteVexEntryAdded = true;
					theLog.WriteLine("Added the ZenteVex key to the registry.");
				}
                else
                {
					theLog.WriteLine("About to modify keys.");

					// HACKITY: there will only be one version
					//  - If the key versions match, don't do anything special.
					//  - If they don't, migrate the old key to the new one.

					string keyversion = softwareKey.GetValue("CurrentVersion").ToString();

					// Plain string comparison, so "3.0" and "3.0.0" count as different and trigger
					// migration.
					if (Version != keyversion)
					{
						// First copy everything over and update whatever needs to be updated
						// Then remove the old key.

						Microsoft.Win32.RegistryKey oldVersionKey =
							Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ZenteVex\\" + keyversion);
						Microsoft.Win32.RegistryKey newVersionKey =
							Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\ZenteVex\\" + version);

                        // copy over the old stuff
                        var names = oldVersionKey.GetValueNames();
						// Every value is copied unchanged, including the numbered slots and
						// WebIdentifier; only InstallDirectory and ConfigFile are then
						// overwritten.
						for (int i = 0; i < names.Length; ++i)
						{
							object val = oldVersionKey.GetValue(names[i]);
                            newVersionKey.SetValue(names[i], val);
							theLog.WriteLine("Set " + names[i] + ".");
                        }

						newVersionKey.SetValue("InstallDirectory", installDirectory);
						theLog.WriteLine("Set InstallDirectory.");
						newVersionKey.SetValue("ConfigFile", configFile);
						theLog.WriteLine("Set ConfigFile.");


                        // Admin values carried over from the old subkey win; step fills them in
                        // only when AdminPort was absent.
                        if (newVersionKey.GetValue("AdminPort") == null && step != null)
						{
							newVersionKey.SetValue("AdminPort", step.Port.ToString());
							theLog.WriteLine("Set AdminPort.");
							newVersionKey.SetValue("AdminIdentifier", step.Identifier.ToString());
							theLog.WriteLine("Set AdminIdentifier.");
						}

						newVersionKey.Close();
						oldVersionKey.Close();

						// Now make sure CurrentVersion = version
						Microsoft.Win32.RegistryKey s = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ZenteVex", true);
						s.SetValue("CurrentVersion", version);
						theLog.WriteLine("Set CurrentVersion.");
						s.Close();

						// Now delete the old version
						Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("Software\\ZenteVex\\" + keyversion);
						theLog.WriteLine("Migrated the ZenteVex key to the new version.");
                    }
					else
					{
						// The versions match.

						Microsoft.Win32.RegistryKey x = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ZenteVex\\" + keyversion, true);

						Hashtable webIDs = new Hashtable();
						int i = 0;
						// Scans WebIdentifier0, WebIdentifier1 and on until the first missing
						// index, which i then holds; with slots 0 and 1 present, i ends at 2.
						while (true)
						{
							string webIDN = (string)x.GetValue("WebIdentifier" + i.ToString());
							if (webIDN == null)
							{
								break;
							}
							webIDs[webIDN] = true;

							i++;

						}

						// The Hashtable indexer returns null for an absent key, so a new
						// identifier goes into slot i, e.g. WebIdentifier2 and ConfigFile2, while
						// a duplicate leaves the registry unchanged.
						if (webIDs[this.webIdentifier] == null)
						{
							x.SetValue("WebIdentifier" + i.ToString(), webIdentifier);
							x.SetValue("ConfigFile" + i.ToString(), configFile);
						}
						else
						{
							theLog.WriteLine("Did not change the ZenteVex key because this version is already installed on the requested Web Application.");
						}

						x.Close();
					}
                }
			}
			else
			{
                // Decides by the key's existence alone and writes nothing.
                if (softwareKey == null)
                {
					theLog.WriteLine("Registry Write Dry Run: would add registry keys");
				} 
				else
                {
					theLog.WriteLine("Registry Write Dry Run: would NOT add registry keys; migrating instead if necessary");
                }
            }

			if (softwareKey != null) softwareKey.Close();
		}

		public void Uninstall(TextWriter theLog)
		{
			try
			{
				// Removes the whole Software\ZenteVex tree, including every version subkey under
				// it.
				if (zenteVexEntryAdded)
				{
					Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree("Software\\ZenteVex");
					theLog.WriteLine("Removed the ZenteVex key from the registry.");
				}
			}
			catch (Exception exc)
			{
				theLog.WriteLine(string.Format("Exception thrown: {0}", exc.ToString()));
			}
		}
	}
}
