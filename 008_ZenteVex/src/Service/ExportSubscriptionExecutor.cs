/*
 * Carries the settings of one export subscription as serializable string fields, each exposed
 * through a plain get/set property. An instance can be built whole through the fourteen-argument
 * constructor, or built empty and then filled through the properties. No value is checked or
 * transformed on the way in or out.
 */
using System;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Form;
using ZenteVex.Core;
using System.Security.Principal;
using Microsoft.SharePoint;
using System.Resources;

namespace ZenteVex.Service
{
	/// <summary>
	/// Marked serializable so the executor and all fourteen settings can be persisted or passed as
	/// a whole. Every field is a string, so no format is enforced for date, time, frequency or
	/// status.
	/// </summary>
	[Serializable]
	public class ExportSubscriptionExecutor : ExecutorCommon, IServiceExecutor
	{
		private string name;
		private string authority;
		private string site;
		private string listName;
		private string recipientUserName;
		private string recipientType;
		private string originatorUserName;
		private string originatorType;
		private string participantUserName;
		private string participantType;
		private string frequency;
		private string status;
		private string date;
		private string time;

		/// <summary>
		/// Leaves every field null, for building an instance whose settings are then assigned one
		/// by one through the properties.
		/// </summary>
		public ExportSubscriptionExecutor()
		{
		}

		/// <summary>
		/// The parameter order differs from the field order: frequency and time come right after
		/// the recipient type, and status and date come last. Positional callers must follow this
		/// signature, not the field list, or values land in the wrong settings.
		/// </summary>
		public ExportSubscriptionExecutor(string theName, string theAuthority, string theSite, string theListName, string theRecipientUserName, string theRecipientType, string theFrequency, string theTime
														 , string theOriginatorUserName, string theOriginatorType, string theParticipantUserName, string theParticipantType, string theStatus, string theDate)
			: base()
		{
			name = theName;
			authority = theAuthority;
			site = theSite;
			listName = theListName;
			recipientUserName = theRecipientUserName;
			recipientType = theRecipientType;
			frequency = theFrequency;
			time = theTime;
      originatorUserName = theOriginatorUserName;
      originatorType = theOriginatorType;
			participantUserName = theParticipantUserName;
			participantType = theParticipantType;
			status = theStatus;
			date = theDate;
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		public string Authority
		{
			get { return authority; }
			set { authority = value; }
		}
		public string Site
		{
			get { return site; }
			set { site = value; }
		}
		public string ListName
		{
			get { return listName; }
			set { listName = value; }
		}
		public string RecipientUserName
		{
			get { return recipientUserName; }
			set { recipientUserName = value; }
		}
		public string RecipientType
		{
			get { return recipientType; }
			set { recipientType = value; }
		}
		public string Frequency
		{
			get { return frequency; }
			set { frequency = value; }
		}
    public string Time 
    { 
      get { return time; }
      set { time = value; }
    }
    public string Date 
    { 
      get { return date; }
      set { date = value; }
    }
    public string Status
    { 
      get { return status; }
      set { status = value; }
    }
    public string OriginatorUserName
    {
      get { return originatorUserName; }
      set { originatorUserName = value; }
    }
    public string OriginatorType
    {
      get { return originatorType; }
      set { originatorType = value; }
    }    
    public string ParticipantUserName
    {
      get { return participantUserName; }
      set { participantUserName = value; }
    }
		public string ParticipantType
		{
			get { return participantType; }
			set { participantType = value; }
		}

		#region IServiceExecutor Members

		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
			return null;
		}
		#endregion

	}
}
