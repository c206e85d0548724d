using System;
using System.Collections;

namespace ZenteVex.SVRemotable
{
	/// <summary>
	/// One web service of a process design (/HomeNet/Process/TalberenWebServices/WebService) with its
	/// input and output field mappings. Kept in page ViewState, so it is serializable.
	/// </summary>
	[Serializable]
	public class TalberenWebServiceData
	{
		/// <summary>
		/// Both collections are made here and only exposed through getters. Callers add to them
		/// rather than replace them, and they are serialized along with the rest of the object.
		/// </summary>
		private TalberenMappingDataCollection _inputMappingItems = new TalberenMappingDataCollection();
		private TalberenMappingDataCollection _outputMappingItems = new TalberenMappingDataCollection();

		/// <summary>
		/// Both mapping collections start empty and are filled through InputMappingItems and
		/// OutputMappingItems.
		/// </summary>
		public TalberenWebServiceData(string name, string description, string wsdl, string xmlGroupName,
			string username, string password, string domain, bool windowsAuthentication, bool sapAuthentication,
			bool validate, string scriptName, bool repeating, string operationName, bool isThirdPartyWebService,
			string thirdPartyServiceName, string thirdPartyServerURL)
		{
			Name = name;
			Description = description;
			Wsdl = wsdl;
			// The xmlGroupName argument is stored as GroupName.
			GroupName = xmlGroupName;
			Username = username;
			Password = password;
			Domain = domain;
			IsWindowsAuthentication = windowsAuthentication;
			UseSAPCredentials = sapAuthentication;
			Validate = validate;
			ScriptName = scriptName;
			IsRepeating = repeating;
			OperationName = operationName;
			IsThirdPartyWSDL = isThirdPartyWebService;
			ThirdPartyServiceName = thirdPartyServiceName;
			// The thirdPartyServerURL argument is stored as ServerURL.
			ServerURL = thirdPartyServerURL;
		}

		public string Name { get; set; }
		public string Description { get; set; }
		public string Wsdl { get; set; }
		public string GroupName { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string Domain { get; set; }
		public bool IsWindowsAuthentication { get; set; }
		public bool UseSAPCredentials { get; set; }
		public bool Validate { get; set; }
		public string ScriptName { get; set; }
		public bool IsRepeating { get; set; }
		public string OperationName { get; set; }
		public bool IsThirdPartyWSDL { get; set; }
		public string ThirdPartyServiceName { get; set; }
		public string ServerURL { get; set; }

		public TalberenMappingDataCollection InputMappingItems
		{
			get { return _inputMappingItems; }
		}

		public TalberenMappingDataCollection OutputMappingItems
		{
			get { return _outputMappingItems; }
		}
	}

	/// <summary>
	/// The whole list serializes into ViewState because every item type it holds is marked
	/// Serializable.
	/// </summary>
	[Serializable]
	public class TalberenWebServiceDataCollection : CollectionBase
	{
		public int Add(TalberenWebServiceData theData)
		{
			return List.Add(theData);
		}

		public TalberenWebServiceData this[int index]
		{
			get { return (TalberenWebServiceData)List[index]; }
		}

		/// <summary>
		/// The web service with this name, or null.
		/// </summary>
		public TalberenWebServiceData GetDataByName(string theName)
		{
			// The first match wins. The comparison is ordinal and case-sensitive, and a null name
			// matches an item whose Name is null.
			foreach (TalberenWebServiceData theData in List)
			{
				if (theData.Name == theName)
					return theData;
			}
			return null;
		}
	}

	/// <summary>
	/// One mapping between a form field and a web service field.
	/// </summary>
	[Serializable]
	public class TalberenMappingData
	{
		public TalberenMappingData(string dataType, string formField, string webServiceField, bool repeating, string formType)
		{
			DataType = dataType;
			FormField = formField;
			WebServiceField = webServiceField;
			Repeating = repeating;
			FormType = formType;
		}

		public string DataType { get; set; }
		public string FormField { get; set; }
		public string WebServiceField { get; set; }
		public bool Repeating { get; set; }
		public string FormType { get; set; }
	}

	[Serializable]
	public class TalberenMappingDataCollection : CollectionBase
	{
		public int Add(TalberenMappingData theData)
		{
			return List.Add(theData);
		}

		public TalberenMappingData this[int index]
		{
			get { return (TalberenMappingData)List[index]; }
		}

		/// <summary>
		/// The mapping of this web service field, or null.
		/// </summary>
		public TalberenMappingData GetDataForWebServiceField(string theWebServiceField)
		{
			// The first match wins. The comparison is ordinal and case-sensitive, and a null field
			// name matches a mapping whose WebServiceField is null.
			foreach (TalberenMappingData theData in List)
			{
				if (theData.WebServiceField == theWebServiceField)
					return theData;
			}
			return null;
		}
	}
}
