/*
 * Records the GUIDs and URLs of SharePoint site collections, webs and lists into an XML-serialized
 * DataPack file. On the destination, it later uses that file to rewrite the old GUIDs, paths and
 * host names stored in the database to the destination's values. Main picks one of four modes from
 * the command line: login-name conversion from an XML description, restore, domain rename, or
 * backup. Backup walks sites through GetDataPack, ProcessWeb and GetWebInfo. Restore runs
 * DoRestore, which first matches each recorded web to a destination web via CheckWeb and an
 * optional MapPack, then issues the table updates. All database work uses the "SqlConnection"
 * configuration value inside the impersonator from SVCoreUtility.GetDatabaseImpersonator.
 */
#region using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

#endregion

namespace svmigrate
{
	/// <summary>
	/// Static class with no fields; data passes between its methods only through arguments, return
	/// values and the Hashtables built inside DoRestore.
	/// </summary>
	internal class SVMigrateMain
	{
		/// <summary>
		/// Opens the site collection for theUrl, takes the web that OpenWeb() returns for it, and
		/// records the ID and title of each of its lists. The web URL is passed through
		/// SVUtility.ReplaceAuthority with theUrl's authority before being stored. Any exception is
		/// printed and makes the result null, which ProcessWeb then skips.
		/// </summary>
		private static WebInfo GetWebInfo(string theUrl)
		{
			Uri uri = new Uri(theUrl);
			WebInfo wi = null;

			try
			{
				using(SPSite site = new SPSite(theUrl))
				{
					ArrayList listInfos = new ArrayList();

					using(SPWeb web = site.OpenWeb())
					{
						for (int i = 0; i < web.Lists.Count; i++)
						{
							SPList currList = web.Lists[i];

							ListInfo listInfo = new ListInfo(currList.ID.ToString(), currList.Title);

							listInfos.Add(listInfo);
						}

						wi = new WebInfo(web.ID.ToString(), SVUtility.ReplaceAuthority(web.Url, uri.Authority), listInfos);
					}
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e);
				wi = null;
			}

			return wi;
		}

		/// <summary>
		/// Depth-first walk: the web at theUrl is appended to theWebInfos before any of its child
		/// webs, so a recorded parent precedes its children. When GetWebInfo returns null nothing
		/// is added for that web, yet recursion into its children still runs. Without shouldRecurse
		/// only the single web is recorded.
		/// </summary>
		private static void ProcessWeb(string theUrl, ArrayList theWebInfos, bool shouldRecurse)
		{
			Uri uri = new Uri(theUrl);

			Console.WriteLine("Gathering information on the site at '" + theUrl + "'.");

			WebInfo wi = GetWebInfo(theUrl);
			if (wi != null)
			{
				theWebInfos.Add(wi);
			}

			if(shouldRecurse)
			{
				// A second SPSite is opened here, because GetWebInfo disposes its own site and web
				// before returning.
				using(SPSite site = new SPSite(theUrl))
				{
					using(SPWeb web = site.OpenWeb())
					{
						for (int i = 0; i < web.Webs.Count; i++)
						{
							SPWeb currWeb = web.Webs[i];
							// Each child URL is rewritten with the starting URL's authority, so
							// the whole walk keeps the host name the caller used; each recursion
							// opens its own SPSite.
							ProcessWeb(SVUtility.ReplaceAuthority(currWeb.Url, uri.Authority), theWebInfos, shouldRecurse);
						}
					}
				}
			}
		}

		private static void ProcessDomainChange(string theOldDomain, string theNewDomain, IGlobalConfiguration theConfiguration)
		{
				string connString = theConfiguration.GetValue("SqlConnection");
				SqlConnection conn = null;
				SqlTransaction trans = null;

				try
				{
					// The impersonator wraps opening the connection and every statement; it is
					// disposed when the using block ends, before the finally block closes the
					// connection.
					ISVCoreImpersonator impersonator = SVCoreUtility.GetDatabaseImpersonator(theConfiguration);

					using(impersonator)
					{
						conn = new SqlConnection(connString);
						conn.Open();
						trans = conn.BeginTransaction();

						string cmdText = "update wfassignment set actor = @newdomain + substring(actor, " + (theOldDomain.Length + 1) + ", 256) where lower(actor) like @olddomain";
						using(SqlCommand cmd = new SqlCommand(cmdText, conn))
						{
							cmd.Transaction = trans;
							cmd.Parameters.Add("@newdomain", theNewDomain);
							cmd.Parameters.Add("@olddomain", theOldDomain.ToLower() + @"\%");

							cmd.ExecuteNonQuery();
						}

						cmdText = "update wfperformer set name = @newdomain + substring(name, " + (theOldDomain.Length + 1) + ", 256) where lower(name) like @olddomain";
						using(SqlCommand cmd = new SqlCommand(cmdText, conn))
						{
							cmd.Transaction = trans;
							cmd.Parameters.Add("@newdomain", theNewDomain);
							cmd.Parameters.Add("@olddomain", theOldDomain.ToLower() + @"\%");

							cmd.ExecuteNonQuery();
						}
						
						cmdText = "update wfperformer set lookupkey = @newdomain + substring(lookupkey, " + (theOldDomain.Length + 1) + ", 256) where lower(lookupkey) like @olddomain";
						using(SqlCommand cmd = new SqlCommand(cmdText, conn))
						{
							cmd.Transaction = trans;
							cmd.Parameters.Add("@newdomain", theNewDomain);
							cmd.Parameters.Add("@olddomain", theOldDomain.ToLower() + @"\%");

							cmd.ExecuteNonQuery();
						}

						cmdText = "update wfactorgroup set actorlogin = @newdomain + substring(actorlogin, " + (theOldDomain.Length + 1) + ", 256) where lower(actorlogin) like @olddomain";
						using(SqlCommand cmd = new SqlCommand(cmdText, conn))
						{
							cmd.Transaction = trans;
							cmd.Parameters.Add("@newdomain", theNewDomain);
							cmd.Parameters.Add("@olddomain", theOldDomain.ToLower() + @"\%");

							cmd.ExecuteNonQuery();
						}

						cmdText = "update wfdelegation set userkey = @newdomain + substring(userkey, " + (theOldDomain.Length + 1) + ", 256) where lower(userkey) like @olddomain";
						using(SqlCommand cmd = new SqlCommand(cmdText, conn))
						{
							cmd.Transaction = trans;
							cmd.Parameters.Add("@newdomain", theNewDomain);
							cmd.Parameters.Add("@olddomain", theOldDomain.ToLower() + @"\%");

							cmd.ExecuteNonQuery();
						}

						cmdText = "update wfdelegation set delegateloginname = @newdomain + substring(delegateloginname, " + (theOldDomain.Length + 1) + ", 256) where lower(delegateloginname) like @olddomain";
						using(SqlCommand cmd = new SqlCommand(cmdText, conn))
						{
							cmd.Transaction = trans;
							cmd.Parameters.Add("@newdomain", theNewDomain);
							cmd.Parameters.Add("@olddomain", theOldDomain.ToLower() + @"\%");

							cmd.ExecuteNonQuery();
						}

						cmdText = "update wfprocess set originator = @newdomain + substring(originator, " + (theOldDomain.Length + 1) + ", 256) where lower(originator) like @olddomain";
						using(SqlCommand cmd = new SqlCommand(cmdText, conn))
						{
							cmd.Transaction = trans;
							cmd.Parameters.Add("@newdomain", theNewDomain);
							cmd.Parameters.Add("@olddomain", theOldDomain.ToLower() + @"\%");

							cmd.ExecuteNonQuery();
						}

						trans.Commit();
					}
				}
				catch(Exception e)
				{
					// The rollback leaves the data unchanged, and the error is printed and thrown
					// on, so a failed rename does not end as a success.
					if(trans != null) trans.Rollback();
					Console.WriteLine(e.ToString());
					throw e;
				}
				finally
				{
					// The connection is closed here whether the transaction committed or rolled
					// back.
					if(conn != null) conn.Close();
				}
		}

		/// <summary>
		/// Builds the DataPack for a backup: one SiteInfo for the collection at theUrl and, when
		/// recursing, one for every other collection in the same web application whose path starts
		/// with theUrl's path. Each collection's webs come from ProcessWeb. Every opened SPSite is
		/// kept in sites and closed in the finally block, also when an exception is printed and
		/// rethrown.
		/// </summary>
		private static DataPack GetDataPack(string theUrl, bool shouldRecurse)
		{
			Uri uri = new Uri(theUrl);
			ArrayList siteInfos = new ArrayList();
			ArrayList sites = new ArrayList();

			try
			{
				SPSite currSite = new SPSite(theUrl);
				sites.Add(currSite);

				if(shouldRecurse)
				{
					SPWebApplication currWebApp = currSite.WebApplication;
					SPSiteCollection siteColl = currWebApp.Sites;
					foreach (SPSite site in siteColl)
					{
						// The starting collection is already in sites, so it is skipped here by
						// ID.
						if(site.ID != currSite.ID)
						{
							Uri siteUri = new Uri(site.Url);
							// A plain prefix test on lowercased paths: with theUrl path
							// "/sites/a", collections at "/sites/a/b" and also at "/sites/ab"
							// pass, and a root path "/" takes every collection.
							if(siteUri.AbsolutePath.ToLower().IndexOf(uri.AbsolutePath.ToLower()) == 0)
								sites.Add(site);
						}
					}
				}

				foreach (SPSite site in sites)
				{
					ArrayList webInfos = new ArrayList();

					string tempUrl = null;

					// For the starting collection the walk begins at theUrl itself, which may be a
					// subweb, rather than at the collection root; the other collections start at
					// their root URL.
					if(site.ID == currSite.ID)
					{
						tempUrl = theUrl;
					}
					else
					{
						tempUrl = site.Url;
					}

					ProcessWeb(tempUrl, webInfos, shouldRecurse);

					SiteInfo siteInfo = new SiteInfo(site.ID.ToString(), SVUtility.ReplaceAuthority(site.Url, uri.Authority), webInfos);
					siteInfos.Add(siteInfo);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				throw e;
			}
			finally
			{
				foreach (SPSite site in sites)
				{
					site.Close();
				}
			}

			return new DataPack(siteInfos);
		}

		/// <summary>
		/// Checks whether a web exists at thePath on theUrl's host. It returns a two-element array
		/// with the site collection ID at index 0 and the web ID at index 1, or null when opening
		/// throws. The exception itself is not printed, only the "does not exist" line.
		/// </summary>
		private static Guid[] CheckWeb(string theUrl, string thePath)
		{
			Guid[] guids = null;

			Uri uri = new Uri(theUrl);
			Uri webAppUri = new Uri(uri.Scheme + "://" + uri.Authority);

			// Only scheme and authority of theUrl are kept, and a thePath beginning with "/" sets
			// the whole path: theUrl with path /sites/x plus thePath "/sites/a/b" gives the same
			// host with path /sites/a/b.
			Uri pathUri = new Uri(webAppUri, thePath);

			Console.WriteLine("    Testing existence of site '" + pathUri.ToString() + "'.");

			try
			{
				using(SPSite site = new SPSite(pathUri.ToString()))
				{
					using(SPWeb web = site.OpenWeb())
					{
						Guid siteGuid = site.ID;
						Guid webGuid = web.ID;

						guids = new Guid[2];
						guids[0] = siteGuid;
						guids[1] = webGuid;
					}
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Site '" + pathUri.ToString() + "' does not exist.");
			}

			return guids;
		}

		/// <summary>
		/// Restores GUID references after the database has been copied. The first pass builds three
		/// maps: newWebs (old web GUID string to WebMapData with old site GUID, new site GUID, new
		/// web GUID and server-relative URL), newLists (old list GUID string to new one) and
		/// mappedSites (lowercased old web path to destination path). The second pass rewrites each
		/// table and text column shown below, then prints both GUID mappings. Webs not found on the
		/// destination are reported and left out of the maps, so their references stay as they
		/// were.
		/// </summary>
		private static void DoRestore(string theUrl, DataPack theOldDataPack, MapPack theMapPack, IGlobalConfiguration theConfiguration, string theTempFolder)
		{
			Uri uri = new Uri(theUrl);
			Hashtable newWebs = new Hashtable();
			Hashtable newLists = new Hashtable();
			ArrayList siteInfos = theOldDataPack.SiteInfos;
			Hashtable mappedSites = new Hashtable();

			foreach (SiteInfo siteInfo in siteInfos)
			{
				Uri suri = new Uri(siteInfo.Url);
				// sUri only feeds the progress message; the lookups below use paths, not this URL.
				Uri sUri = new Uri(new Uri(uri.Scheme + "://" + uri.Authority), suri.AbsolutePath);
				Console.WriteLine("Working on site '" + sUri.ToString() + "'.");

				ArrayList webInfos = siteInfo.WebInfos;
				foreach (WebInfo webInfo in webInfos)
				{
					Uri wuri = new Uri(webInfo.Url);
					Uri wUri = new Uri(new Uri(uri.Scheme + "://" + uri.Authority), wuri.AbsolutePath);

					try
					{
						Console.WriteLine("  Working on web '" + wUri.ToString() + "'.");

						string mapped = null;
						Guid[] guids = null;

						if(theMapPack != null)
						{
							// The MapPack is keyed by the old web's absolute path, and a mapped
							// target is tried before the same path.
							mapped = theMapPack.GetMappedSite(wuri.AbsolutePath);
							if(mapped != null)
							{
								Console.WriteLine("    Found a map for site '" + wuri.AbsolutePath + "' to '" + mapped + "'.");
								guids = CheckWeb(theUrl, mapped);
								// mappedSites is set even if CheckWeb then returns null; the
								// fallback below overwrites that entry with the old path itself.
								mappedSites[wuri.AbsolutePath.ToLower()] = mapped;
							}
						}

						// Fallback when there is no map, no entry for this path, or the mapped web
						// does not exist: look for a web at the identical path on the destination.
						if(guids == null)
						{
							Uri wwuri = new Uri(webInfo.Url);
							guids = CheckWeb(theUrl, wwuri.AbsolutePath);
							mappedSites[wwuri.AbsolutePath.ToLower()] = wwuri.AbsolutePath;
						}

						if(guids != null)
						{
							using(SPSite site = new SPSite(guids[0]))
							{
								using(SPWeb web = site.OpenWeb(guids[1]))
								{
									// Keyed by the old web GUID string from the backup; the first
									// WebMapData argument is the old site GUID that the WHERE
									// clauses below match on.
									newWebs[webInfo.Guid] = new WebMapData(siteInfo.Guid, site.ID.ToString(), web.ID.ToString(), web.ServerRelativeUrl);

									foreach (ListInfo listInfo in webInfo.ListInfos)
									{
										try
										{
											Console.WriteLine("    Working on list '" + listInfo.Name + "'.");
											// Lists are matched by title, not ID; a title absent
											// from the destination web throws, is printed, and
											// that list gets no entry in newLists.
											SPList currList = web.Lists[listInfo.Name];
											newLists[listInfo.Guid] = currList.ID.ToString();
										}
										catch(Exception e)
										{
											Console.WriteLine(e.ToString());
										}
									}
								}
							}
						}
						else
						{
							string message = "WARNING: The path '" + wuri.AbsolutePath + "' could not be found in the the map file and is not contained in a valid site collection.  The migration will continue without this site being processed.";
							Console.WriteLine(message);
						}
					}
					catch(Exception e)
					{
						Console.WriteLine(e.ToString());
					}
				}
			}

			ArrayList servicesToReserialize = new ArrayList();
			string connString = theConfiguration.GetValue("SqlConnection");
			SqlConnection conn = null;

			try
			{
				ISVCoreImpersonator impersonator = SVCoreUtility.GetDatabaseImpersonator(theConfiguration);

				using(impersonator)
				{
					conn = new SqlConnection(connString);
					conn.Open();

					// This probe runs before any update, so an unreachable database or a missing
					// svitemkey table throws into the outer catch while nothing has changed yet.
					using(SqlCommand cmd = new SqlCommand("select 1 from svitemkey", conn))
					{
						SqlDataReader dr = cmd.ExecuteReader();
						dr.Close();
					}

					// Begin updating the tables.
					try
					{
						// No statement in this method runs in a transaction, so each is applied as
						// it executes and a failure partway leaves earlier tables already
						// rewritten. Here key0 to key4 each get an exact-match replacement of
						// every old web GUID.
						for (int i = 0; i < 5; i++)
						{
							string commandText = "update svitemkey set key" + i + " = @newguid where key" + i + " = @oldguid";
							foreach (string oldGuid in newWebs.Keys)
							{
								using(SqlCommand cmd = new SqlCommand(commandText, conn))
								{
									try
									{
										WebMapData webMapData = (WebMapData)newWebs[oldGuid];
										cmd.Parameters.Add("@newguid", webMapData.NewWebGuid);
										cmd.Parameters.Add("@oldguid", oldGuid);

										cmd.ExecuteNonQuery();
									}
									catch(Exception e)
									{
										Console.WriteLine(e.ToString());
										throw e;
									}
								}
							}
						}
					}
					catch(Exception e)
					{
						Console.WriteLine(e.ToString());
						throw e;
					}

					// WFProcDef table
					Console.WriteLine("Working on table WFProcDef...");
					foreach (string oldGuid in newWebs.Keys)
					{
						// Rows must match both the old web and the old site GUID; contextpath
						// takes the new server-relative URL.
						string commandText = "update wfprocdef set context = @newwebguid, context2 = @newsiteguid, contextpath = @newpath where context = @oldwebguid and context2 = @oldsiteguid";
						using(SqlCommand cmd = new SqlCommand(commandText, conn))
						{
							try
							{
								WebMapData webMapData = (WebMapData)newWebs[oldGuid];
								cmd.Parameters.Add("@newwebguid", webMapData.NewWebGuid);
								cmd.Parameters.Add("@oldwebguid", oldGuid);
								cmd.Parameters.Add("@newsiteguid", webMapData.NewSiteGuid);
								cmd.Parameters.Add("@oldsiteguid", webMapData.OriginalSiteGuid);
								cmd.Parameters.Add("@newpath", webMapData.NewPath);

								cmd.ExecuteNonQuery();
							}
							catch(Exception e)
							{
								Console.WriteLine(e.ToString());
								throw e;
							}
						}
					}

					// SVConfig table
					Console.WriteLine("Working on table SVConfig...");
					foreach (string oldGuid in newWebs.Keys)
					{
						string commandText = "update svconfig set webguid = @newwebguid, siteguid = @newsiteguid where webguid = @oldwebguid and siteguid = @oldsiteguid";
						using(SqlCommand cmd = new SqlCommand(commandText, conn))
						{
							try
							{
								WebMapData webMapData = (WebMapData)newWebs[oldGuid];
								cmd.Parameters.Add("@newwebguid", webMapData.NewWebGuid);
								cmd.Parameters.Add("@oldwebguid", oldGuid);
								cmd.Parameters.Add("@newsiteguid", webMapData.NewSiteGuid);
								cmd.Parameters.Add("@oldsiteguid", webMapData.OriginalSiteGuid);

								cmd.ExecuteNonQuery();
							}
							catch(Exception e)
							{
								Console.WriteLine(e.ToString());
								throw e;
							}
						}
					}

					// SVNameGen table
					Console.WriteLine("Working on table SVNameGen...");
					foreach (string oldGuid in newWebs.Keys)
					{
						string commandText = "update svnamegen set webguid = @newwebguid, siteguid = @newsiteguid where webguid = @oldwebguid and siteguid = @oldsiteguid";
						using(SqlCommand cmd = new SqlCommand(commandText, conn))
						{
							try
							{
								WebMapData webMapData = (WebMapData)newWebs[oldGuid];
								cmd.Parameters.Add("@newwebguid", webMapData.NewWebGuid);
								cmd.Parameters.Add("@oldwebguid", oldGuid);
								cmd.Parameters.Add("@newsiteguid", webMapData.NewSiteGuid);
								cmd.Parameters.Add("@oldsiteguid", webMapData.OriginalSiteGuid);

								cmd.ExecuteNonQuery();
							}
							catch(Exception e)
							{
								Console.WriteLine(e.ToString());
								throw e;
							}
						}
					}

					// SVConfig table (again)
					Console.WriteLine("Working on table SVConfig...");
					// This svconfig pass matches only listguid, so it is independent of the web
					// and site pass above.
					foreach (string oldGuid in newLists.Keys)
					{
						string commandText = "update svconfig set listguid = @newguid where listguid = @oldguid";
						using(SqlCommand cmd = new SqlCommand(commandText, conn))
						{
							try
							{
								cmd.Parameters.Add("@newguid", (string)newLists[oldGuid]);
								cmd.Parameters.Add("@oldguid", oldGuid);

								cmd.ExecuteNonQuery();
							}
							catch(Exception e)
							{
								Console.WriteLine(e.ToString());
								throw e;
							}
						}
					}

					// SVService table
					Console.WriteLine("Working on table SVService...");
					// With -tempfolder, each pass writes rewritten text to a uniquely named
					// subfolder, one file per row id, and keeps only file names in memory;
					// otherwise the text itself is kept in servicesToReserialize.
					servicesToReserialize = new ArrayList();
					string tempFolder = null;
					if (theTempFolder != null)
					{
						tempFolder = Path.Combine(theTempFolder, Guid.NewGuid().ToString());
						Directory.CreateDirectory(tempFolder);
					}
					// All rows are read and rewritten first and updated only after the reader is
					// closed, because the connection stays busy while a SqlDataReader is open on
					// it.
					using(SqlCommand cmd = new SqlCommand("select id, xml from svservice", conn))
					{
						SqlDataReader dr = cmd.ExecuteReader();
						while (dr.Read()) 
						{
							int xmlOrdinal = dr.GetOrdinal("xml");
							string theXml = dr.GetString(xmlOrdinal);

							int idOrdinal = dr.GetOrdinal("id");
							long rowId = dr.GetInt64(idOrdinal);

							if (theXml != null && theXml.Length > 0) 
							{
								foreach (string oldGuid in newWebs.Keys)
								{
									WebMapData webMapData = (WebMapData)newWebs[oldGuid];
									// The old site GUID is replaced only in text that also
									// contains this web's old GUID. string.Replace is ordinal and
									// case-sensitive, so only occurrences with the same letter
									// case as the stored GUID strings change.
									if(theXml.IndexOf(oldGuid) != -1)
									{
										theXml = theXml.Replace(oldGuid, webMapData.NewWebGuid);
										theXml = theXml.Replace(webMapData.OriginalSiteGuid, webMapData.NewSiteGuid);
									}
								}

								// List GUIDs are replaced in every row without a containment
								// check; Replace leaves text without them unchanged.
								foreach (string key in newLists.Keys)
								{
									string val = (string)newLists[key];
									theXml = theXml.Replace(key, val);
								}

								// Every non-empty row is queued and written back, even when no
								// GUID was found in it.
								if (tempFolder != null) 
								{
									string tempName = Path.Combine(tempFolder, rowId.ToString() + ".xml");
									File.WriteAllText(tempName, theXml);
									servicesToReserialize.Add(new object[] {rowId, tempName});
								} 
								else 
								{
									servicesToReserialize.Add(new object[] {rowId, theXml});
								}
							}
						}
						dr.Close();
					}

					Console.WriteLine("Updating table SVService...");
					foreach (object[] objs in servicesToReserialize)
					{
						long rowId = (long) objs[0];
						string theXml = null;
						if (tempFolder != null) 
						{
							theXml = File.ReadAllText((string) objs[1]);
						}
						else
						{
							theXml = (string) objs[1];
						}

						using(SqlCommand cmd = new SqlCommand("update svservice set xml = @xml where id = @id", conn))
						{
							try
							{
								cmd.Parameters.Add("@id", rowId);
								cmd.Parameters.Add("@xml", theXml);

								cmd.ExecuteNonQuery();
							}
							catch(Exception e)
							{
								Console.WriteLine(e.ToString());
								throw e;
							}
						}
					}
					// The list is cleared and the temp folder emptied and recreated, so the next
					// pass can reuse row-id file names without stale files.
					servicesToReserialize.Clear();
					if (tempFolder != null) 
					{
						Directory.Delete(tempFolder, true);
						Directory.CreateDirectory(tempFolder);
					}

					Console.WriteLine("Working on sendemail entries in table SVService...");
					// This pass must run before the WFProcess update further down, since it finds
					// rows through wfprocess.referenceid still starting with the old list GUID and
					// ";". It takes svservice rows with type 'sendemail' and status 1. Each found
					// row gets its href hosts set to the destination authority and, where mapped,
					// its paths replaced.
					foreach (string oldGuid in newLists.Keys)
					{
						using(SqlCommand cmd = new SqlCommand("select id, xml from svservice where type = 'sendemail' and status = 1 and referencekey in (select id from wfassignment where processid in (select id from wfprocess where referenceid like @pattern))", conn))
						{
							cmd.Parameters.Add("@pattern", oldGuid + ";%");
							SqlDataReader dr = cmd.ExecuteReader();
							while (dr.Read()) 
							{
								int xmlOrdinal = dr.GetOrdinal("xml");
								string theXml = dr.GetString(xmlOrdinal);

								int idOrdinal = dr.GetOrdinal("id");
								long rowId = dr.GetInt64(idOrdinal);

								if (theXml != null && theXml.Length > 0) 
								{
									MatchCollection matches = Regex.Matches(theXml, "[Hh][Rr][Ee][Ff]\\s*=\\s*\\\"https?://([^/]+)([^\"]+)\\\"");
									StringManipulator sm = new StringManipulator(theXml);
									for(int i = 0; i < matches.Count; i++)
									{
										// Matches are edited from last to first, so a replacement
										// that changes the text length never shifts positions of
										// matches not yet handled. Within a match the path is
										// edited before the host for the same reason.
										Match match = matches[matches.Count - i - 1];
										// Group 2 is looked up as it stands while mappedSites keys
										// are lowercased web paths, so only an href whose whole
										// path equals a lowercased recorded web path gets a new
										// path.
										string newUrl = (string) mappedSites[match.Groups[2].Value];
										if (newUrl != null) 
										{
											sm.Position = match.Groups[2].Index;
											sm.ReplaceUntil(newUrl, "\"");
										}
										sm.Position = match.Groups[1].Index;
										// The host is replaced on every match, mapped or not, with
										// theUrl's authority.
										sm.ReplaceUntil(uri.Authority, "/");
									}
									theXml = sm.Value;

									if (tempFolder != null) 
									{
										string tempName = Path.Combine(tempFolder, rowId.ToString() + ".xml");
										File.WriteAllText(tempName, theXml);
										servicesToReserialize.Add(new object[] {rowId, tempName});
									} 
									else 
									{
										servicesToReserialize.Add(new object[] {rowId, theXml});
									}
								}
							}
							dr.Close();
						}
					}
					foreach (object[] objs in servicesToReserialize)
					{
						long rowId = (long) objs[0];
						string theXml = null;
						if (tempFolder != null) 
						{
							theXml = File.ReadAllText((string) objs[1]);
						}
						else
						{
							theXml = (string) objs[1];
						}

						using(SqlCommand cmd = new SqlCommand("update svservice set xml = @xml where id = @id", conn))
						{
							try
							{
								cmd.Parameters.Add("@id", rowId);
								cmd.Parameters.Add("@xml", theXml);

								cmd.ExecuteNonQuery();
							}
							catch(Exception e)
							{
								Console.WriteLine(e.ToString());
								throw e;
							}
						}
					}
					servicesToReserialize.Clear();
					if (tempFolder != null) 
					{
						Directory.Delete(tempFolder, true);
						Directory.CreateDirectory(tempFolder);
					}

					// WFProcess table
					Console.WriteLine("Working on table WFProcess...");
					foreach (string oldGuid in newLists.Keys)
					{
						// A GUID in its default string form is 36 characters, so SUBSTRING from 37
						// keeps whatever follows it: referenceid "<old guid>;15" becomes "<new
						// guid>;15". The pattern only matches the old GUID at the start.
						string commandText = "update wfprocess set referenceid = @newguid + substring(referenceid, 37, 500) where referenceid like @pattern";
						using(SqlCommand cmd = new SqlCommand(commandText, conn))
						{
							try
							{
								cmd.Parameters.Add("@newguid", (string)newLists[oldGuid]);
								cmd.Parameters.Add("@pattern", oldGuid + "%");

								cmd.ExecuteNonQuery();
							}
							catch(Exception e)
							{
								Console.WriteLine(e.ToString());
								throw e;
							}
						}
					}

					// SVItemProperty table
					Console.WriteLine("Working on table SVItemProperty...");
					foreach (string oldGuid in newLists.Keys)
					{
						string commandText = "update svitemproperty set referenceid = @newguid + substring(referenceid, 37, 500) where referenceid like @pattern";
						using(SqlCommand cmd = new SqlCommand(commandText, conn))
						{
							try
							{
								cmd.Parameters.Add("@newguid", (string)newLists[oldGuid]);
								cmd.Parameters.Add("@pattern", oldGuid + "%");

								cmd.ExecuteNonQuery();
							}
							catch(Exception e)
							{
								Console.WriteLine(e.ToString());
								throw e;
							}
						}
					}

					// SVItemKey table
					Console.WriteLine("Working on table SVItemKey...");
					// Same prefix rewrite as above, applied to list GUIDs at the start of each of
					// key0 to key4.
					for (int i = 0; i < 5; i++)
					{
						foreach (string oldGuid in newLists.Keys)
						{
							string commandText = "update svitemkey set key" + i + " = @newguid + substring(key" + i + ", 37, 500) where key" + i + " like @oldguid + '%'";
							using(SqlCommand cmd = new SqlCommand(commandText, conn))
							{
								try
								{
									cmd.Parameters.Add("@newguid", (string)newLists[oldGuid]);
									cmd.Parameters.Add("@oldguid", oldGuid);

									cmd.ExecuteNonQuery();
								}
								catch(Exception e)
								{
									Console.WriteLine(e.ToString());
									throw e;
								}
							}
						}
					}

					// WFProcess MiscInfo
					Console.WriteLine("Working on MiscInfo in table WFProcess...");
					// miscinfo gets the same substitution as svservice.xml: site GUIDs only where
					// their web GUID appears, then every list GUID. servicesToReserialize was
					// emptied above, so only wfprocess rows are queued here.
					using(SqlCommand cmd = new SqlCommand("select id, miscinfo from wfprocess", conn))
					{
						SqlDataReader dr = cmd.ExecuteReader();
						while (dr.Read()) 
						{
							int miscOrdinal = dr.GetOrdinal("miscinfo");
							string theMisc = dr.GetString(miscOrdinal);

							int idOrdinal = dr.GetOrdinal("id");
							long rowId = dr.GetInt64(idOrdinal);

							if (theMisc != null && theMisc.Length > 0) 
							{
								foreach (string oldGuid in newWebs.Keys)
								{
									WebMapData webMapData = (WebMapData)newWebs[oldGuid];
									if(theMisc.IndexOf(oldGuid) != -1)
									{
										theMisc = theMisc.Replace(oldGuid, webMapData.NewWebGuid);
										theMisc = theMisc.Replace(webMapData.OriginalSiteGuid, webMapData.NewSiteGuid);
									}
								}

								foreach (string key in newLists.Keys)
								{
									string val = (string)newLists[key];
									theMisc = theMisc.Replace(key, val);
								}

								if (tempFolder != null) 
								{
									string tempName = Path.Combine(tempFolder, rowId.ToString() + ".xml");
									File.WriteAllText(tempName, theMisc);
									servicesToReserialize.Add(new object[] {rowId, tempName});
								} 
								else 
								{
									servicesToReserialize.Add(new object[] {rowId, theMisc});
								}
							}
						}
						dr.Close();
					}
					foreach (object[] objs in servicesToReserialize)
					{
						long rowId = (long) objs[0];
						string miscXml = null;
						if (tempFolder != null) 
						{
							miscXml = File.ReadAllText((string) objs[1]);
						}
						else
						{
							miscXml = (string) objs[1];
						}

						using(SqlCommand cmd = new SqlCommand("update wfprocess set miscinfo = @info where id = @id", conn))
						{
							try
							{
								cmd.Parameters.Add("@id", rowId);
								cmd.Parameters.Add("@info", miscXml);

								cmd.ExecuteNonQuery();
							}
							catch(Exception e)
							{
								Console.WriteLine(e.ToString());
								throw e;
							}
						}
					}
					// The temp subfolder is removed only when every pass succeeds; an exception
					// leaves it in place.
					if (tempFolder != null) 
					{
						Directory.Delete(tempFolder, true);
					}
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
				throw e;
			}
			finally
			{
				if(conn != null) conn.Close();
			}

			// These mappings are printed only after all database passes completed, since any
			// exception above is rethrown.
			Console.WriteLine("");
			Console.WriteLine("Web/Site GUID Mappings:");
			Console.WriteLine("");
			foreach (string oldGuid in newWebs.Keys)
			{
				WebMapData webMapData = (WebMapData)newWebs[oldGuid];
				Console.WriteLine("\tWeb Guid:" + oldGuid + " => " + webMapData.NewWebGuid);
				Console.WriteLine("\tSite Guid:" + webMapData.OriginalSiteGuid + " => " + webMapData.NewSiteGuid);
			}

			Console.WriteLine("");
			Console.WriteLine("List GUID Mappings:");
			Console.WriteLine("");
			foreach (string oldGuid in newLists.Keys)
			{
				Console.WriteLine("\t" + oldGuid + " => " + (string)newLists[oldGuid]);
			}
		}

		/// <summary>
		/// Prints the backup, restore and domain-change forms; Main comes here for an unknown
		/// option or a missing required one.
		/// </summary>
		private static void PrintUsage()
		{
			Console.WriteLine("Attempts to reconnect ZenteVex "
				+ "process data restored from another site.");
			Console.WriteLine("Note:  This utility assumes some other means of copying "
				+ "the 'zentevex' database from the source to the destination.");
			Console.WriteLine("");
			Console.WriteLine("Usage (backup): svmigrate -w <website URL> -f <backup file>"
				+ "  [-norecursion]");
			Console.WriteLine("Usage (restore): svmigrate -r -w <website URL>"
				+ " -f <backup file> [-m <map file>] [-tempfolder <path>]");
			Console.WriteLine("Usage (change domains): svmigrate -olddomain <old> -newdomain <new>");
			Console.WriteLine("");
		}

		/// <summary>
		/// Returns the LoginName of the user that svUsers.GetByUserName finds for pstrLoginName in
		/// the given web, or the input unchanged when none is found.
		/// </summary>
		static string GetClaimsEquivalent(string pstrLoginName, SPWeb pobjSPWeb)
		{
			string strCompatibleLoginName = pstrLoginName;

			SVUserCollection svUsers = SVUtility.GetUserCollection(pobjSPWeb);
			ZenteVex.Model.ISVUser objUser = svUsers.GetByUserName(pstrLoginName);

			if (objUser != null)
			{
				strCompatibleLoginName = objUser.LoginName;
			}

			return strCompatibleLoginName;
		}

		/// <summary>
		/// Same lookup, but opens a site and web from strWebAppURL on every call and disposes them
		/// afterwards; the table conversion calls it once per distinct stored name.
		/// </summary>
		static string GetClaimsEquivalent(string pstrLoginName, string strWebAppURL)
		{
			string strCompatibleLoginName = pstrLoginName;

			using (var pairs = SVCoreUtility.GetSiteWebPair(strWebAppURL))
			{
				SPSite objSPSite = pairs.Site;
				SPWeb objSPWeb = pairs.Web;

				SVUserCollection svUsers = SVUtility.GetUserCollection(objSPWeb);
				ZenteVex.Model.ISVUser objUser = svUsers.GetByUserName(pstrLoginName);

				if (objUser != null)
				{
					strCompatibleLoginName = objUser.LoginName;
				}
			}
			return strCompatibleLoginName;
		}

		/// <summary>
		/// Converts stored login names using an XML description file. Each table element has column
		/// children; for each column the distinct values are read, mapped through
		/// GetClaimsEquivalent against the "LocalUrl" configuration value, and written back row by
		/// row. Each site element holds list elements, and those hold field elements. For each
		/// field, every item of that list gets its value mapped through GetClaimsEquivalent with
		/// the list's web and saved.
		/// </summary>
		static void UpdateLoginNamesForClaimsAuthentication(string strReferenceXml, IGlobalConfiguration pobjConfiguration)
		{
			string connString = pobjConfiguration.GetValue("SqlConnection");
			string localURL = pobjConfiguration.GetValue("LocalUrl");

			XmlDocument objDoc = new XmlDocument();
			objDoc.Load(strReferenceXml);

			XmlNodeList objDataBaseNodes = objDoc.SelectNodes("//table");

			string table = string.Empty;
			string column = string.Empty;

			SqlConnection conn = null;
			SqlDataReader dr = null;

			List<string> existingUserNames = null;
			Dictionary<string, string> originalAndNewNames = null;

			foreach (XmlNode node in objDataBaseNodes)
			{
				table = node.Attributes["name"].Value;
				Console.WriteLine(string.Format("Updating table {0}", table));

				foreach (XmlNode tableColumnNode in node.ChildNodes)
				{
					ISVCoreImpersonator impersonator = SVCoreUtility.GetDatabaseImpersonator(pobjConfiguration);

					using (impersonator)
					{
						conn = new SqlConnection(connString);
						using (conn)
						{
							conn.Open();
							try
							{
								column = tableColumnNode.Attributes["name"].Value;

								// get used usernames
								string query = string.Format("select distinct {0} from {1}", column, table);
								SqlCommand command = new SqlCommand(query, conn);
								using (command)
								{
									// Reading uses its own connection, closed before
									// GetClaimsEquivalent runs, so no SQL connection is held
									// during the SharePoint lookups.
									dr = command.ExecuteReader();
									if (dr.HasRows)
									{
										existingUserNames = new List<string>();

										// get distinct names 
										while (dr.Read())
										{
											// Null and empty values are skipped and therefore
											// never rewritten.
											string name = dr.IsDBNull(0) ? null : dr.GetString(0);
											if (!string.IsNullOrEmpty(name))
											{
												existingUserNames.Add(name);
											}
										}
									}

									dr.Close();
								}
							}
							catch (Exception ex)
							{
								Console.WriteLine(ex.Message);
								throw;
							}
						}
					}

					// get original and converted usernames
					if (existingUserNames != null && existingUserNames.Count > 0)
					{
						originalAndNewNames = new Dictionary<string, string>();

						foreach (string userName in existingUserNames)
						{
							originalAndNewNames.Add(userName, GetClaimsEquivalent(userName, localURL));
						}

						// Cleared so the next column does not reuse names read for this one.
						existingUserNames = null;
					}

					// update table
					if (originalAndNewNames != null && originalAndNewNames.Count > 0)
					{
						ISVCoreImpersonator updateImpersonator = SVCoreUtility.GetDatabaseImpersonator(pobjConfiguration);

						using (updateImpersonator)
						{
							try
							{
								conn = new SqlConnection(connString);
								using (conn)
								{
									conn.Open();

									string commandText;

									// One UPDATE per distinct name; a name that maps to itself is
									// still written back unchanged.
									foreach (KeyValuePair<string, string> usernames in originalAndNewNames)
									{
										commandText = string.Format("update {0} set {1}=@newname where {2}=@oldname",
											table, 
											column,
											column);

										using (SqlCommand command = new SqlCommand(commandText, conn))
										{
											command.Parameters.AddWithValue("@newname", usernames.Value);
											command.Parameters.AddWithValue("@oldname", usernames.Key);
											command.ExecuteNonQuery();
										}
									}

									Console.WriteLine(string.Format("Updated Column {0}", column));

									// clear original and new name collection for next table.column
									originalAndNewNames = null;
								}
							}
							catch (Exception ex)
							{
								// Update failures are printed and not rethrown, so the loop goes
								// on with the next column, while a failure reading names above
								// stops the whole method.
								Console.WriteLine(ex.Message);
							}
						}
					}
				}

				Console.WriteLine(string.Format("Updated table {0}", table));
			}

			XmlNodeList objWebNodes = objDoc.SelectNodes("//site");
			string siteURL = string.Empty;
			string listName = string.Empty;
			string fieldInternalName = string.Empty;

			foreach (XmlNode fullTextNode in objWebNodes)
			{
				siteURL = fullTextNode.Attributes["name"].Value;

				foreach (XmlNode fieldNode in fullTextNode)
				{
					listName = fieldNode.Attributes["name"].Value;

					Console.WriteLine(string.Format("Updating list {0}", listName));
					foreach (XmlNode emailFieldNode in fieldNode)
					{
						fieldInternalName = emailFieldNode.Attributes["name"].Value;

						// The site and web are opened once per field node and every item of the
						// list is read; each non-empty value is converted and saved with its own
						// Update call.
						using (var pairs = SVCoreUtility.GetSiteWebPair(siteURL))
						{
							SPSite objSPSite = pairs.Site;
							SPWeb objSPWeb = pairs.Web;
							SPList objSPList = objSPWeb.Lists[listName];

							foreach (SPListItem objSPItem in objSPList.Items)
							{
								// Convert.ToString yields an empty string for a null field value,
								// which the check below skips.
								string ownerLoginName = Convert.ToString(objSPItem[fieldInternalName]);

								if (!string.IsNullOrEmpty(ownerLoginName))
								{
									objSPItem[fieldInternalName] = GetClaimsEquivalent(ownerLoginName, objSPWeb);
									objSPItem.Update();
								}
							}
						}
					}

					Console.WriteLine(string.Format("Updated list {0}", listName));
				}
			}
		}

		/// <summary>
		/// Options taking a value read the next argument with ++i. An unknown option, or a
		/// -tempfolder that does not exist, stops parsing and leads to the usage text.
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			bool doUsage = false;
			bool doRestore = false;
			bool shouldRecurse = true;

			string theUrl = null;
			string backupFile = null;
			string configFile = null;
			string mapFile = null;
			string newDomain = null;
			string oldDomain = null;

			string spMigrateGuidXML = string.Empty;

			string tempFolder = null;
			for (int i = 0; i < args.Length; i++)
			{
				if(args[i] == "-r")
				{
					doRestore = true;
				}
				else if(args[i] == "-w")
				{
					theUrl = args[++i];
				}
				else if(args[i] == "-f")
				{
					backupFile = args[++i];
				}
				else if(args[i] == "-c")
				{
					configFile = args[++i];
				}
				else if(args[i] == "-m")
				{
					mapFile = args[++i];
				}
				else if(args[i] == "-norecursion")
				{
					shouldRecurse = false;
				}
				else if(args[i] == "-olddomain")
				{
					oldDomain = args[++i];
				}
				else if(args[i] == "-newdomain")
				{
					newDomain = args[++i];
				}
				else if(args[i] == "-tempfolder" || args[i] == "-tempdirectory" || args[i] == "-tempdir")
				{
					tempFolder = args[++i];
					// The folder must already exist because DoRestore creates its per-run
					// subfolder inside it.
					if(Directory.Exists(tempFolder))
					{
						continue;
					}
					else
					{
						Console.WriteLine("The temporary folder specified must exist.");
						doUsage = true;
						break;
					}
				}
				else if(args[i] == "-spmigratexml")
				{
					spMigrateGuidXML = args[++i];
				}
				else
				{
					doUsage = true;
					break;
				}
			}

			// Login-name conversion runs as soon as both -spmigratexml and -c are given, before
			// the usage check, so the other options are ignored in this mode.
			if (!string.IsNullOrEmpty(spMigrateGuidXML) && !string.IsNullOrEmpty(configFile))
			{
				UpdateLoginNamesForClaimsAuthentication(spMigrateGuidXML, GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(configFile));
				return;
			}

			// The other modes need either both -w and -f, or both -olddomain and -newdomain; -w
			// alone, for example, prints usage.
			if(doUsage || ((theUrl == null || backupFile == null) && (newDomain == null || oldDomain == null)))
			{
				PrintUsage();
				return;
			}

			// -r selects restore even when domain options are also given.
			if(doRestore)
			{
				string backup = null;

				try
				{
					DataPack oldDataPack = null;

					using(StreamReader sr = new StreamReader(backupFile))
					{
						backup = sr.ReadToEnd();
					}

					if(backup != null && backup.Length > 0)
					{
						StringReader sr = new StringReader(backup);
						XmlSerializer ser = new XmlSerializer(typeof(DataPack));
						oldDataPack = (DataPack)ser.Deserialize(sr);
					}

					{
					MapPack mapPack = null;

					// The map file is optional; without it DoRestore matches webs only by
					// identical path.
					if(mapFile != null && mapFile.Length > 0)
					{
						using(StreamReader sr = new StreamReader(mapFile))
						{
							backup = sr.ReadToEnd();
						}

						if(backup != null && backup.Length > 0)
						{
							StringReader sr = new StringReader(backup);
							XmlSerializer ser = new XmlSerializer(typeof(MapPack));
							mapPack = (MapPack)ser.Deserialize(sr);
						}
					}
					{
					// configFile is null when -c was not given and is passed to the factory as it
					// is.
					IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(configFile);

					DoRestore(theUrl, oldDataPack, mapPack, configuration, tempFolder);
					}
					}
				}
				catch(Exception e)
				{
					Console.WriteLine(e.ToString());
					throw e;
				}
			}
			else
			{
				// Two non-empty domains select the rename; otherwise this run is a backup of
				// theUrl.
				if(newDomain != null && newDomain.Length > 0 && oldDomain != null && oldDomain.Length > 0)
				{
					IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(configFile);

					ProcessDomainChange(oldDomain, newDomain, configuration);
				}
				else
				{
					DataPack newDataPack = GetDataPack(theUrl, shouldRecurse);

					// An existing, non-empty backup file is read and handed to newDataPack.Merge
					// before the file is rewritten, so its earlier contents pass through Merge
					// instead of being dropped outright.
					if(File.Exists(backupFile))
					{
						string backup = null;
						DataPack oldDataPack = null;

						using(StreamReader sr = new StreamReader(backupFile))
						{
							backup = sr.ReadToEnd();
						}

						if(backup != null && backup.Length > 0)
						{
							StringReader sr = new StringReader(backup);
							XmlSerializer ser = new XmlSerializer(typeof(DataPack));
							oldDataPack = (DataPack)ser.Deserialize(sr);
							newDataPack.Merge(oldDataPack);
						}
					}

					// The whole DataPack is serialized to a string before the file is opened,
					// because new StreamWriter(backupFile) truncates the file; a serialization
					// error therefore leaves the previous backup intact.
					XmlSerializer serializer = new XmlSerializer(typeof(DataPack));
					TextWriter tw = new StringWriter();

					serializer.Serialize(tw, newDataPack);
					tw.Close();
					string content = tw.ToString();

					try
					{
						using(StreamWriter sw = new StreamWriter(backupFile))
						{
							sw.Write(content);
						}
					}
					catch(Exception e)
					{
						Console.WriteLine(e.ToString());
						throw e;
					}
				}
			}
		}
	}
}
