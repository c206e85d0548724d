/*
 * Runs a polling worker over the SVService table. Main parses options and resolves a configuration
 * path, which can come from a SharePoint web application id. It then loops: it queries ready rows
 * with Status 1, then rows stuck at Status 4 past a timeout, optionally purges Status 2 rows, and
 * sleeps. ProcessRow claims each row with a conditional update built by GetUpdateWhereClause. It
 * then deserializes an executor from the row's Xml column, runs it and writes the outcome back.
 * The configuration is cached in a static field on first load and shared by every later call.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections;
using System.Xml.Serialization;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;

using System.Xml;
using System.Data;
using System.Data.SqlClient;

using NLog;
using ZenteVex;
using ZenteVex.SVCore;
using Microsoft.SharePoint.Administration;

namespace ZenteVex.Service
{
	class ServiceMain
	{
		/// <summary>
		/// Filled once by GetZenteVexConfig and never reset, so the path passed on later calls has
		/// no effect.
		/// </summary>
		private static SVCore.IGlobalConfiguration configuration;
		static private Logger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Entry and exit markers of Main and ProcessRow go here, under the class name with a
		/// "Trace." prefix, apart from the main log.
		/// </summary>
		static private Logger trace_logger = LogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static private Logger timer_logger = LogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private static void PrintUsage()
		{
			Console.WriteLine("Usage:");
			Console.WriteLine("\tsvservice.exe [-pollingtime <milliseconds>] [-nopurge] [-purgenow] [-purgepollingtime <milliseconds>] [-purgeduration <minutes>] [-exit] [-exitifrunning] [-type <comma-separated list of types>] [-writesummary <filename>] [-n] [-configpath <path>] [-configurl <url>] [-id <id of item>] [-processingtimeout <milliseconds>] [-help] [-verbose]");
			Console.WriteLine("");
			Console.WriteLine("");
		}

		/// <summary>
		/// A null or empty path asks the factory for its default configuration; any other value is
		/// passed to the factory as the path. After the first call the cached instance is returned
		/// as is.
		/// </summary>
		private static SVCore.IGlobalConfiguration GetZenteVexConfig(string theConfigPath)
		{
			if (configuration == null)
			{
				if (theConfigPath == null || theConfigPath.Length == 0)
				{
					configuration = SVCore.GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
				}
				else
				{
					configuration = SVCore.GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigPath);
				}
			}

			return configuration;
		}

		/// <summary>
		/// Drops one trailing "Z" if present; a string without it comes back unchanged.
		/// </summary>
		private static String StripDateString(String s)
		{
			if (s.EndsWith("Z"))
			{
				s = s.Substring(0, (s.Length-1));
			}

			return s;
		}

		/// <summary>
		/// The claim update only matches while the row's Status, ProcessingDate and ProcessingHost
		/// still equal what was read. So when several processes race for the same row, at most one
		/// sees one updated row and runs the executor. Exceptions that escape the inner handlers
		/// are logged as warnings and swallowed, so the caller goes on to the next row.
		/// </summary>
		private static void ProcessRow(SVCore.IGlobalConfiguration theConfiguration, DataRow dr, bool verbose)
		{
			trace_logger.Info("Entering");

			logger.Info("About to process a row.");

			try
			{
				// Find out if the row has been updated like we expect it to have
				String whereClause = GetUpdateWhereClause(dr);

				// The sortable "s" format with invariant culture matches the format
				// GetUpdateWhereClause produces from ProcessingDate. A later reclaim of this row
				// can therefore match the stamp written here.
				String preupdateDateString = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
				// The update sets Status 4 and stamps this host and time. If another process
				// changed the row after it was queried, the where clause matches nothing.
				String sql = "update SVService set Status = " + 4 + ", ProcessingDate = '" + preupdateDateString + "', ProcessingHost = '" + Environment.MachineName + "' where " + whereClause;
				int rowsUpdated = 0;

				using (SVServiceContext ctx = SVService.GetContext(theConfiguration))
				{
					rowsUpdated = SVService.Update(ctx, sql);
				}


				// Zero rows means the row was claimed or changed elsewhere, and nothing more is
				// done with it here.
				if (rowsUpdated == 1)
				{
					// We were the ones who set it in progress so it's safe for us.

					const int MaxTryCount = 3;

					// Get the XML and strip encoded null characters
					String xmlData = dr["Xml"].ToString();
					// Only this exact character reference is removed before the text reaches
					// XmlSerializer.
					xmlData = xmlData.Replace(@"&#x0;", "");
	
					// Get the executor assembly name and class name
					String assemblyName = (String) dr["AssemblyName"];
					String className = (String) dr["ClassName"];

					if (logger.IsDebugEnabled)
					{
						logger.Debug("ID: {0}", dr["ID"]);
						logger.Debug("Type: {0}", dr["Type"]);
						logger.Debug("Xml: {0}", xmlData);
						logger.Debug("Assembly Name: {0}", assemblyName);
						logger.Debug("Class Name: {0}", className);
						logger.Debug("Start Date: {0}", dr["StartDate"]);
					}

					// If the class is not found, GetType returns null and the serializer
					// constructor throws. The outer catch logs it, and the row stays at Status 4
					// until the stuck-row query returns it after the processing timeout.
					Assembly assembly = Assembly.Load(assemblyName);
					Type type = assembly.GetType(className);
					XmlSerializer xmlSerializer = new XmlSerializer(type);
					StringReader stringReader = new  StringReader(xmlData);

					// The deserialized object must implement IServiceExecutor; otherwise the cast
					// throws and the same outer catch applies.
					IServiceExecutor executor = (IServiceExecutor)xmlSerializer.Deserialize(stringReader);

					if (logger.IsDebugEnabled)
					{
						logger.Debug("Executor: {0}", executor.ToString());
					}

					// execute it
					ServiceExecutorReturn serviceResult = null;

					try
					{
						logger.Info("About to invoke Execute().");
						long theId = (long) dr["ID"];
						SVCore.SVConfigurationContext configContext = new SVConfigurationContext(theConfiguration.GetValue("LocalUrl"));
						// The executor receives the row ID, the cleaned XML, an empty Hashtable,
						// the global configuration and a context built from its LocalUrl value.
						ServiceExecutorConfig serviceConfig = new ServiceExecutorConfig(theId, xmlData, new Hashtable(), theConfiguration, configContext);
			
						if (verbose)
						{
							Console.WriteLine(executor.GetDescription(true));
						}

						serviceResult = executor.Execute(serviceConfig);

						if (verbose)
						{
							Console.WriteLine(executor.GetDescription(false));
						}

						logger.Info("Invoked Execute().");
					}
					catch (Exception e)
					{
						if (verbose)
						{
							Console.WriteLine("Execution thrown: " + e.ToString());
						}
			
						// A failing email approval executor is rescheduled one minute ahead
						// instead of being marked failed. Any other executor gets an error result
						// built from the exception.
						if (executor is EMailApprovalExecutor)
						{
							logger.Warn("Exception thrown (continuing): {0}", e.ToString());
							logger.Warn("Because the executor is an email approval executor, it will be rescheduled.");
							serviceResult = new ServiceExecutorReturn(DateTime.Now.AddMinutes(1.00));
						}
						else
						{
							logger.Error("Exception thrown (writing to database): {0}", e.ToString());
							serviceResult = new ServiceExecutorReturn(e);
						}
					}

					if (logger.IsDebugEnabled)
					{
						logger.Debug("Return type: {0}", serviceResult.Type.ToString());
					}

					// record the result
					int systemTryCount = 0;
					// Each attempt opens a fresh context and transaction. It rolls back on failure
					// and closes the context in the finally block whatever the outcome.
					while (systemTryCount < MaxTryCount)
					{
						bool retry = false;

						SVServiceContext ctx = SVService.GetContext(theConfiguration);
						ctx.BeginTransaction();

						try
						{
							// An OK result writes Status 2 and the error text or "". An Error
							// result writes Status 3 with two timestamps. Any other type writes
							// Status 1 with the reschedule time, and the new XML when the executor
							// supplied one. Status 1 puts the row back into the main loop's ready
							// query.
							if (serviceResult.Type == ServiceExecutorReturnResult.OK)
							{
								logger.Info("About to update the entry with OK.");
								SVService.Update(ctx, (long) dr["ID"], 2, (serviceResult.Error == null) ? "" : serviceResult.Error , DateTime.Now);
								logger.Info("Updated the entry with OK.");
							}
							else if (serviceResult.Type == ServiceExecutorReturnResult.Error)
							{
								logger.Info("About to update the entry with an error.");

								if (logger.IsDebugEnabled)
								{
									logger.Debug("Error: {0}", serviceResult.Error);
								}

								SVService.Update(ctx, (long) dr["ID"], 3, serviceResult.Error, DateTime.Now, DateTime.Now);
								logger.Info("Updated the entry with an error.");
							}
							else
							{
								logger.Info("About to reschedule the entry.");

								if (serviceResult.Xml != null)
								{
									logger.Info("About to update the entry with XML.");
									SVService.Update(ctx, (long) dr["ID"], 1, serviceResult.RescheduleDateTime, serviceResult.Xml);
								}
								else
								{
									logger.Info("About to update the entry without XML.");
									SVService.Update(ctx, (long) dr["ID"], 1, serviceResult.RescheduleDateTime);
								}

								logger.Info("Rescheduled the entry.");
							}

							ctx.CommitTransaction();
						}
						catch (Exception exception)
						{
							logger.Warn("Exception thrown (rolling back and continuing subject to try count): {0}", exception.ToString());
							ctx.RollbackTransaction();
							retry = true;
						}
						finally
						{
							ctx.Close();
						}

						if (retry == true)
						{
							systemTryCount++;

							if (systemTryCount < MaxTryCount)
							{
								// Random.Next(3000) gives 0 to 2999 ms, so competing writers retry
								// at different moments.
								Random rnd = new System.Random();
								int maxMilliseconds = 3000;

								System.Threading.Thread.Sleep((int) rnd.Next(maxMilliseconds));
							}
							else
							{
								// After the third failed save the row keeps Status 4 with this
								// host's stamp. The stuck-row query can later return it, and the
								// executor then runs again.
								logger.Error("Transaction was not saved.  The save was tried {0} times without success.", MaxTryCount);
							}
						}
						else
						{
							break;
						}
					}
				}
			}
			catch (Exception exception)
			{
				logger.Warn("Exception thrown (continuing): {0}", exception.ToString());
			}

			trace_logger.Info("Exiting");
		}

		/// <summary>
		/// Example: ID 42, Status 1 and empty ProcessingDate and ProcessingHost give "ID = 42 and
		/// Status = 1". A set date or host appends an equality test for each.
		/// </summary>
		private static String GetUpdateWhereClause(DataRow dr)
		{
			String id = dr["ID"].ToString();
			String status = dr["Status"].ToString();
			String whereClause = "ID = " + id + " and Status = " + status;

			// A database null comes back as DBNull, whose ToString is empty, so the length test is
			// what skips it.
			if (dr["ProcessingDate"] != null && dr["ProcessingDate"].ToString().Length > 0)
			{
				// The stored value is parsed and reformatted with "s" so it compares equal to the
				// stamp text written by ProcessRow.
				String processingDateString = Convert.ToDateTime(dr["ProcessingDate"].ToString()).ToString("s", System.Globalization.CultureInfo.InvariantCulture);
				whereClause = whereClause + " and ProcessingDate = '" + processingDateString + "'";
			}

			if (dr["ProcessingHost"] != null && dr["ProcessingHost"].ToString().Length > 0)
			{
				whereClause = whereClause + " and ProcessingHost = '" + dr["ProcessingHost"].ToString().Replace("'", "''") + "'";
			}

			return whereClause;
		}

		/// <summary>
		/// Example: status 1, id 0, types {"A","B"} and negate false give "(StartDate is null or
		/// StartDate &lt;= 'D') and Status = 1 and (Type = 'A' or Type = 'B')", where D is
		/// theDateString. With negate true the list becomes "(not(...))". An id of 0 adds no ID
		/// filter, and a null types array adds no type filter.
		/// </summary>
		private static String GetQueryWhereClause(String theDateString, int theStatus, long theId, String[] theTypes, bool negate)
		{
			String whereClause = null;

			whereClause =  "(StartDate is null or StartDate <= '" + theDateString + "') and Status = " + theStatus;

			if (theId != 0)
			{
				whereClause = whereClause + " and ID = " + theId;
			}

			if (theTypes != null)
			{
				bool first;

				first = false;

				whereClause = whereClause + " and (";

				if (negate)
				{
					whereClause = whereClause + "not(";
				}

				foreach (String type in theTypes)
				{
					// Despite its name, first turns true after the first term is written, so " or
					// " goes before every later term.
					if (first)
					{
						whereClause = whereClause + " or ";
					}

					// A null entry concatenates as empty text, producing "Type = ''".
					whereClause = whereClause + "Type = '" + (type == null ? type : type.Replace("'", "''")) + "'";

					first = true;
				}

				whereClause = whereClause + ")";

				if (negate)
				{
					whereClause = whereClause + ")";
				}
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", whereClause);
			}

			return whereClause;
		}

		[STAThread]
		static void Main(string[] args)
		{
			trace_logger.Info("Entering");

			try
			{
				// Defaults: poll every 60 seconds, purge at most hourly, and treat rows claimed
				// over an hour ago as stuck. The purge duration is -1 unless set.
				int pollingTime = 60000;
				int purgePollingTime = 3600000;
				int processingTimeout = 3600000;
				int purgeDuration = -1;
				String[] types = null;
				bool purge = true;
				bool purgeNow = false;
				bool exitAfterRunning = false;
				bool runService = true;
				bool exitIfRunning = false;
				bool noAction = false;
				bool verbose = false;
				String summaryOutFile = null;
				String configPath = null;
				String configUrl = null;
				String subSitePath = @"";
				long id = 0;
				int i;

				// Options with a value read the next argument with ++i. A missing or non-numeric
				// value throws, and the outer catch logs it and ends the program. Unrecognized
				// arguments are ignored.
				for (i = 0; i < args.Length; i++)
				{
					String arg = args[i];

					if (arg == "-pollingtime")
					{
						pollingTime = Convert.ToInt32(args[++i]);
					}
					else if (arg == "-purgepollingtime")
					{
						purgePollingTime = Convert.ToInt32(args[++i]);
					}
					else if (arg == "-purgeduration")
					{
						purgeDuration = Convert.ToInt32(args[++i]);
					}
					else if (arg == "-processingtimeout")
					{
						processingTimeout = Convert.ToInt32(args[++i]);
					}
					else if (arg == "-exitifrunning")
					{
						exitIfRunning = true;
					}
					else if (arg == "-type")
					{
						String typeString = args[++i];
						// Split on commas with no trimming, so "A, B" yields "A" and " B".
						types = typeString.Split(",".ToCharArray());
					}
					else if (arg == "-exit")
					{
						exitAfterRunning = true;
					}
					else if (arg == "-purgenow")
					{
						purgeNow = true;
					}
					else if (arg == "-nopurge")
					{
						purge = false;
					}
					else if (arg == "-id")
					{
						id = Convert.ToInt64(args[++i]);
					}
					else if (arg == "-writesummary")
					{
						summaryOutFile = args[++i];
					}
					else if (arg == "-n")
					{
						// noAction is later passed as the negate flag, so -n turns the -type list
						// into an exclusion list. Without -type it changes nothing.
						noAction = true;
					}
					else if (arg == "-verbose")
					{
						verbose = true;
					}
					else if (arg == "-configpath")
					{
						configPath = args[++i];
					}
					else if (arg == "-configurl")
					{
						configUrl = args[++i];
					}
					else if (arg == "-c")
					{
						String c = args[++i];

						// A value starting with "http" is taken as a URL; anything else is taken
						// as a config path.
						if (c != null && c.StartsWith("http"))
						{
							configUrl = c;
						}
						else
						{
							configPath = c;
						}
					}
					else if (arg == "-help" || arg == "-?")
					{
						PrintUsage();
						runService = false;
					}
				}

				if (runService == true)
				{
					if (exitIfRunning)
					{
						Process[] processes = Process.GetProcesses();

						foreach (Process p in processes)
						{
							// Any other process named svservice, compared case-insensitively,
							// stops this one before configuration is loaded.
							if (p.ProcessName.ToLower() == "svservice" && p.Id != Process.GetCurrentProcess().Id)
							{
								runService = false;
								break;
							}
						}
					}
				}

				if (runService == true)
				{
					// A config path takes precedence over a URL. With a URL only, the web
					// application's Id string becomes the path handed to GetZenteVexConfig. With
					// neither, the empty path selects the default configuration.
					if (configPath == null || configPath.Length == 0)
					{
						if (configUrl != null && configUrl.Length > 0)
						{
							String virtualServerUrl = configUrl;

							using (SPGlobalAdmin admin = new SPGlobalAdmin())
							{
								SPWebApplication webApp = SPWebApplication.Lookup(new System.Uri(virtualServerUrl));
								subSitePath = webApp.Id.ToString();

								//Work around for exceptions thrown from lack of IisNames.
								SPVirtualServer virtualServer = admin.OpenVirtualServer(new Uri(virtualServerUrl));
								int iisInstanceId = virtualServer.IISInstanceId;
							}
						}
					}
					else
					{
						subSitePath = configPath;
					}

					logger.Info("About to get the IGlobalConfiguration.");
					SVCore.IGlobalConfiguration zenteVexConfig = GetZenteVexConfig(subSitePath);
					logger.Info("Got the IGlobalConfiguration.");

					DateTime previousPurge = DateTime.Now;
					// The purge clock starts now, so the first purge waits a full purgePollingTime
					// unless -purgenow was given.
					long previousPurgeMilliseconds = previousPurge.Ticks / TimeSpan.TicksPerMillisecond;

					while (true)
					{
						String dateString = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture);

						// Selects Status 1 rows whose StartDate is unset or already reached.
						String ctxWhere = GetQueryWhereClause(dateString, 1, id, types, noAction);

						logger.Info("About to create the SVServiceContext.");
						SVServiceContext ctx = SVService.GetContext(zenteVexConfig);
						logger.Info("Created the SVServiceContext.");

						int totalProcessed = 0;

						try
						{
							logger.Info("About to run the query.");

							using (DataTable dt = SVService.Query(ctx, ctxWhere))
							{
								logger.Info("Ran the query.");

								if (dt.Rows.Count > 0)
								{
									logger.Info("The query returned rows.");
									totalProcessed = dt.Rows.Count;

									if (logger.IsDebugEnabled)
									{
										logger.Debug("Returned {0} rows.", totalProcessed);
									}

									//look for ready rows
									foreach (DataRow dr in dt.Rows)
									{
										ProcessRow(zenteVexConfig, dr, verbose);
									}
								}
							}

							// The second query looks for rows left at Status 4. With the default
							// 3600000 ms, only rows stamped more than an hour ago qualify.
							// ProcessRow's where clause then includes their old stamp, so only one
							// process can reclaim each.
							ctxWhere = GetQueryWhereClause(dateString, 4, id, types, noAction);

							// only look at rows that have been in-progress for a while
							DateTime purgeDate = DateTime.Now;
							purgeDate = purgeDate.AddMilliseconds(-(processingTimeout));
							String processingDateString = StripDateString(purgeDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture));
							ctxWhere = ctxWhere + " and ProcessingDate < '" + processingDateString + "'";

							// The first context is closed before a new one replaces it; the
							// finally block closes whichever context is current.
							ctx.Close();

							ctx = SVService.GetContext(zenteVexConfig);

							logger.Info("About to run the processing query.");

							using (DataTable dt = SVService.Query(ctx, ctxWhere))
							{
								logger.Info("Ran the query.");

								if (dt.Rows.Count > 0)
								{
									logger.Info("The query returned rows.");
									// When this query returns rows, its count replaces the
									// ready-row count that the summary reports.
									totalProcessed = dt.Rows.Count;

									if (logger.IsDebugEnabled)
									{
										logger.Debug("Returned {0} rows.", totalProcessed);
									}

									//look for stuck rows
									foreach (DataRow dr in dt.Rows)
									{
										ProcessRow(zenteVexConfig, dr, verbose);
									}
								}
							}

							if (purge == true)
							{
								// purgeNow is never cleared, so with -purgenow a purge runs on
								// every pass.
								if (purgeNow || ((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - previousPurgeMilliseconds) >= purgePollingTime)
								{
									logger.Info("About to purge completed entries.");
                                    string sqlConnectionString = String.Empty;
                                    // read the connection string within the database impersonation context
                                    using (SVCore.SVCoreUtility.GetDatabaseImpersonator(zenteVexConfig))
                                    {
                                        sqlConnectionString = zenteVexConfig.GetValue("SqlConnection");
                                    }
									// Deletes rows with Status 2, passing the purge duration
									// through unchanged.
									PurgeActionOutput purgeActionOuput = SVService.DeleteByStatus(sqlConnectionString, 2, purgeDuration);
									logger.Info("Total Entries To be Purged: {0}", purgeActionOuput.TotalNumberOfEntriesToBePurged);
									logger.Info("Entries Purged: {0}", purgeActionOuput.NumberOfEntriesPurged);
                                    logger.Info("Total Time Taken: {0} minutes", purgeActionOuput.TimeTakenForPurging);
                                    logger.Info("Status Purged: {0}", purgeActionOuput.StatusToBePurged);
									logger.Info("Purged completed entries.");
									previousPurgeMilliseconds = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
								}
							}

							//let's see if we should run again
							if (exitAfterRunning == true)
							{
								logger.Info("About to exit.");

								if (summaryOutFile != null && summaryOutFile.Length > 0)
								{
									logger.Info("About to write summary 1.");

									using (StreamWriter foutput = new StreamWriter(summaryOutFile))
									{
										foutput.WriteLine("svservice finished at " + DateTime.Now.ToString() + " and processed " + totalProcessed + " items in the last run.");
										foutput.Close();
									}

									logger.Info("Wrote summary 1.");
								}

								break;
							}
						}
						finally
						{
							if (ctx != null)
							{
								ctx.Close();
							}
						}

						// On every pass without -exit the summary file is overwritten with the
						// latest count.
						if (summaryOutFile != null && summaryOutFile.Length > 0)
						{
							logger.Info("About to write summary 2.");

							using (StreamWriter foutput = new StreamWriter(summaryOutFile))
							{
								foutput.WriteLine("svservice finished at " + DateTime.Now.ToString() + " and processed " + totalProcessed + " items in the last run.");
								foutput.Close();
							}

							logger.Info("Wrote summary 2.");
						}

						System.Threading.Thread.Sleep(pollingTime);
					}
				}
			}
			catch (Exception e)
			{
				// Query, configuration and option-parsing failures end the program here. Failures
				// inside ProcessRow do not reach this handler.
				logger.Error("Exception thrown: {0}", e.ToString());
			}

			trace_logger.Info("Exiting");
		}
	}
}
