/*
 * Walks every virtual server, site collection and web in the farm, looking for lists whose base
 * template number equals FormListTemplate. Each such list gets the text columns SVDescription and
 * SVVersion if no field with that title exists. Each of its items whose SVVersion does not parse
 * as an int then gets the UIVersion of the file "Forms/<list title>.xsn" in that web. Errors are
 * logged and skipped separately at web, site and virtual server level, so a failure stops only
 * that branch of the walk. Each web and site the loops open is disposed in a finally.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ZenteVex.Tools {

	public class InstallationStepUpgradeFormsImpl : IInstallationStep {

		private const int FormListTemplate = 32111;

		public InstallationStepUpgradeFormsImpl() {
		}

		public void Install(TextWriter theLog) {
			SPGlobalAdmin farm = new SPGlobalAdmin();
			SPVirtualServerCollection virtualServers = farm.VirtualServers;
			foreach ( SPVirtualServer virtualServer in virtualServers ) {
				try {
					SPSiteCollection siteCollection = virtualServer.Sites;
					foreach ( SPSite site in siteCollection ) {
						try {
							// Each web taken from AllWebs is disposed in the inner finally once
							// its lists are done, even when processing throws.
							for ( int i = 0; i < site.AllWebs.Count; i++ ) {
								SPWeb web = null;
								try {
									web = site.AllWebs[i];
									for ( int j = 0; j < web.Lists.Count; j++ ) {
										SPList list = web.Lists[j];
										if ( (int) list.BaseTemplate == FormListTemplate ) {
											theLog.WriteLine("Found a form list named '" + list.Title + "'." );
											string fileName = list.Title + ".xsn";

											SPFieldCollection fields = list.Fields;
											bool addDescription = true;
											bool addVersion = true;
											// Fields are matched by title, so any field shown as
											// SVDescription or SVVersion counts as present and the
											// column is not added again.
											for ( int f = 0; f < fields.Count; f++ ) {
												SPField field = fields[f];
												if ( field.Title  == @"SVDescription" ) {
													addDescription = false;
												}
												else if ( field.Title == @"SVVersion" ) {
													addVersion = false;
												}
											}
											if ( addDescription ) {
												theLog.WriteLine("Adding the 'SVDescription' column.");
												// The third argument false adds the column as not
												// required.
												fields.Add("SVDescription",SPFieldType.Text,false);
											}
											if ( addVersion ) {
												theLog.WriteLine("Adding the 'SVVersion' column.");
												fields.Add("SVVersion",SPFieldType.Text,false);
											}
											
											SPFile file = web.GetFile(@"Forms/" + fileName);
											theLog.WriteLine("Got the file " + file.ToString() );
											if ( file != null ) {
												int version = 0;
												// A file whose UIVersion read throws is treated as
												// version 0, so its items get 0.
												try {
													version = file.UIVersion;
												}
												catch ( Exception ) {
													version = 0;
												}
												theLog.WriteLine("File's version is " + version );
												
												// The list is fetched again by title from the same
												// web before its items are read and updated.
												SPList theList = web.Lists[list.Title];
												for ( int l = 0; l < theList.Items.Count; l++ ) {
													SPListItem item = theList.Items[l];
													try {
														// Items whose SVVersion is empty or not an int make
														// the parse throw. The catch then sets them to the
														// file's version, so existing int values are kept.
														int versionTest = int.Parse(Convert.ToString(item["SVVersion"]));
													}
													catch ( Exception ) {
														item["SVVersion"] = version;
														item.Update();
														theLog.WriteLine("Updating the 'SVVersion' column with the version number.");
													}
												}
											}
										}
									}
								}
								catch ( Exception e )  {
									theLog.WriteLine( e.ToString() );
								}
								finally {
									if ( web != null ) {
										web.Dispose();
									}
								}
							}
						}
						catch ( Exception e )  {
							theLog.WriteLine( e.ToString() );
						}
						finally {
							site.Dispose();
						}
					}
				}
				catch ( Exception e ) {
					theLog.WriteLine( e.ToString() );
				}
			}
		}

		public void Uninstall(TextWriter theLog) {

		}
	}
}
