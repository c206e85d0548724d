/*
 * Builds an object graph from a form's XML by reflection, the reverse of the object-to-XML
 * composer. ComposeLoops walks an object's public fields. It turns each array field into one
 * element per repeating my: node, and creates each nested non-basic object, recursing with the
 * node that scopes that element or object. SetLoopElements writes the scalar values, file
 * attachments and xsi:nil handling onto one instance. Compose starts at my:myFields or at the
 * given element. ComposeArrayParametrs first sets the root object's own fields and then does the
 * same walk.
 */
using System;
using System.Reflection;
using System.Xml;
using ZenteVex.SVRemotable;
using System.Collections;
using ZenteVex.SVCore;

namespace ZenteVex.Form
{
	public class RepeatingSectionToStructArrayComposer
	{
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		XmlDocument xmlDocument;
		object rootObject;
		TalberenMappingDataCollection mappingDataCollection;
		/// <summary>
		/// Dotted web-service paths. A field belongs to a loop or object when the path before its
		/// last dot is that name or ends with "." plus that name.
		/// </summary>
		ArrayList FullScopeFieldNames;
		/// <summary>
		/// Creates element and nested-object instances from a short type name.
		/// </summary>
		IInstanceFactory instanceFactory;
		XmlNamespaceManager CurrentNamespace;
		/// <summary>
		/// May be null. It supplies attachment bytes and file names, and it decides whether the
		/// DocumentUploadList loop runs.
		/// </summary>
		FileContent filecontent;

		XmlNode xmlElement;

		public RepeatingSectionToStructArrayComposer(XmlDocument theXmlDocument, object theRootObject,
			TalberenMappingDataCollection theMappingDataCollection, IInstanceFactory theInstanceFactory, ArrayList WebServiceFields, XmlNamespaceManager PassedNamespace, FileContent theFileContent)
		{
			this.xmlDocument = theXmlDocument;
			this.rootObject = theRootObject;
			this.mappingDataCollection = theMappingDataCollection;
			this.FullScopeFieldNames = WebServiceFields;
			this.instanceFactory= theInstanceFactory;
			this.CurrentNamespace = PassedNamespace;
			filecontent = theFileContent;

		}

		/// <summary>
		/// Element-mode constructor: the walk starts at this node, and the caller's namespace
		/// manager is used for every my: query.
		/// </summary>
		public RepeatingSectionToStructArrayComposer(XmlNode theXmlElement, object theRootObject, TalberenMappingDataCollection theMappingDataCollection, IInstanceFactory theInstanceFactory, ArrayList WebServiceFields, XmlNamespaceManager PassedNamespace, FileContent theFileContent)
		{
			this.xmlElement = theXmlElement;
			this.rootObject = theRootObject;
			this.mappingDataCollection = theMappingDataCollection;
			this.FullScopeFieldNames = WebServiceFields;
			this.instanceFactory= theInstanceFactory;
			this.CurrentNamespace = PassedNamespace;
			filecontent = theFileContent;
		}

		public object RootObject { get { return this.rootObject; } }

		/// <summary>
		/// Splits root's public fields into arrays and nested objects, with Nullable types
		/// unwrapped first and basic and enum types ignored. It processes all arrays, then all
		/// nested objects, and each newly created instance is filled by recursing with its own
		/// scoping node as the parent.
		/// </summary>
		private void ComposeLoops(XmlNode theParent,Object root)
		{

			trace_logger.Entering();
			ArrayList loops = new ArrayList();
			ArrayList objectsSimple = new ArrayList();
			FieldInfo[] loopArray = root.GetType().GetFields();
			foreach (FieldInfo f in loopArray)
			{
				if (f.FieldType.IsArray)
				{
					loops.Add(f.Name);
					if (logger.IsDebugEnabled) logger.Debug("Found following loop in object : {0}.Adding to loop array", f.Name);

				}
				else
				{
					// check for a nullable field
					Type tempType = f.FieldType;
					if( Nullable.GetUnderlyingType( tempType ) != null  )
					{ 
						tempType = Nullable.GetUnderlyingType( tempType );
					}

					if( (SVCoreUtility.IsBasicType(tempType.Name) == false) && (tempType.IsEnum == false) )
					{
						objectsSimple.Add(f.Name);
					}
				}
			}

			if (logger.IsInfoEnabled) logger.Info("Number of loops found in this object = {0}", loops.Count);


			// Process Loop
			foreach(string loop in loops)
			{
				if (logger.IsInfoEnabled) logger.Info("Going to process loop : {0}", loop);
				// An undotted field compares as a whole name, so the field "Items" matches the
				// loop "Items".
				ArrayList listFields=new ArrayList();
				foreach (string field in FullScopeFieldNames)
				{
					string tempField=field;
					if(tempField.Contains("."))
					{
						// "Order.Items.Qty" becomes "Order.Items", which matches loop "Items";
						// the match is on a whole path segment, so a loop named "s" does not match it.
						tempField=field.Substring(0,field.LastIndexOf("."));
					}
					if(tempField == loop || tempField.EndsWith("." + loop))
					{
						listFields.Add(field);
						if(logger.IsDebugEnabled) logger.Debug("Field {0} belongs to Loop:{1}",field,loop);
					}
				}

				// add filecontent condition here to handle documentuploadlist properly
				bool ProcessLoop = true;
				// A DocumentUploadList loop, matched case-insensitively, is left untouched unless
				// an attachment is present.
				if (loop.ToLower().Equals("documentuploadlist"))
				{
					if (filecontent==null || filecontent.IsFileAttached == false)
					{
						ProcessLoop = false;
					}
				}

				if(listFields.Count>0 && ProcessLoop != false)
				{
					// The node of the loop's first field marks the repetitions: each match is one
					// array element, and that match's parent node scopes the element's fields.
					TalberenMappingData data = this.mappingDataCollection.GetDataForWebServiceField((string)listFields[0]);
					// ".//" counts matches at any depth below theParent, not only direct children.
					XmlNodeList NoOfNodes = theParent.SelectNodes(".//my:" + data.FormField,CurrentNamespace);
					if (logger.IsInfoEnabled) logger.Info("Loop : {0} is repeated : {1} times in current Form", loop, NoOfNodes.Count);
					FieldInfo loopField = root.GetType().GetField(loop);
					Type realType=loopField.FieldType.GetElementType();
					Type UnderlyingType = Nullable.GetUnderlyingType(realType);
					if( UnderlyingType != null  )
					{ 
						realType =	UnderlyingType;
					}
					bool BasicType = SVCoreUtility.IsBasicType(realType.Name);

					// The array is sized to the node count, so zero matches assigns an empty array
					// rather than null.
					Array tempLoopArray = Array.CreateInstance(loopField.FieldType.GetElementType(), NoOfNodes.Count);

					if (BasicType == false)
					{
						for (int i = 0; i < NoOfNodes.Count; i++)
						{
							object loopInstance = this.instanceFactory.CreateInstance(realType.Name);

							tempLoopArray.SetValue(loopInstance, i);
							if (logger.IsDebugEnabled) logger.Debug("Going to set value of loop arguments for the loop {0} and instance number {1}", loop, i + 1);
							SetLoopElements(loopInstance, NoOfNodes[i].ParentNode, listFields);
							// Recursing on the same parent node fills the element's own nested
							// arrays and objects from inside that repetition only.
							ComposeLoops(NoOfNodes[i].ParentNode, loopInstance);

						}//for each node
					}
						// just one array field
					else
					{
						for (int i = 0; i < NoOfNodes.Count; i++)
						{
							if (logger.IsDebugEnabled) logger.Debug("Going to set value of loop arguments for the loop {0} and instance number {1}", loop, i + 1);
							// Basic element types skip instance creation. For example, three
							// my:Tag nodes with text a, b and c give the string array {a, b, c}.
							tempLoopArray.SetValue(SVCoreUtility.ConvertObject(NoOfNodes[i].InnerText, realType.Name), i);
						}
					}
					ReflectionWrapper objectType = new ReflectionWrapper(root);
					if (logger.IsDebugEnabled) logger.Debug("Composing Loop : {0} is done. Assigning it to its parent", loop);
					// The new array replaces whatever the field held before.
					objectType.SetObjectValue(loop, tempLoopArray);
				}
				else if(listFields.Count == 0)
				{
					// When no field sits directly in the loop, the array is built from the nodes
					// the SVCoreUtility helpers return for the first deeper field, one element per
					// node. Each element is filled only by recursion.
					logger.Info(string.Format("No field found in loop:{0}.So going to process it further for handling indentation", loop));
					FieldInfo loopField = root.GetType().GetField(loop);
					Type loopType=loopField.FieldType.GetElementType();
					string firstField = SVCoreUtility.GetFirstField(FullScopeFieldNames, loop);

					if(!string.IsNullOrEmpty(firstField))
					{
						logger.Info(string.Format("Got first field {0}:",firstField));
						TalberenMappingData data = this.mappingDataCollection.GetDataForWebServiceField(firstField);
						int intLevel = SVCoreUtility.GetLevelDifference(firstField,loop);
						logger.Info(string.Format("Value of intLevel is:{0}",intLevel));
						XmlNodeList childNodes = SVCoreUtility.GetLoopChildNodes(theParent, data.FormField, intLevel, CurrentNamespace);
						if(childNodes!=null && childNodes.Count>0)
						{
							logger.Info(string.Format("Number of child nodes:{0}",childNodes.Count));
							Array tempLoopArray=Array.CreateInstance(loopField.FieldType.GetElementType(),childNodes.Count);
							for(int i=0;i<tempLoopArray.Length;i++)
							{
								logger.Info(string.Format("Going to process instance number:{0}",i));
								object loopInstance = this.instanceFactory.CreateInstance(loopType.Name);
								tempLoopArray.SetValue(loopInstance,i);
								ComposeLoops(childNodes[i], loopInstance);
							}
							ReflectionWrapper objectType=new ReflectionWrapper(root);
							objectType.SetObjectValue(loop, tempLoopArray);
						}
					}
				}
				else
				{
					// Reached when fields exist but the DocumentUploadList loop was skipped. It is
					// logged only when debug logging is on.
					if (logger.IsDebugEnabled) logger.Info("No field found for loop : {0}", loop);
				}
			}


			// process simple objects
			foreach(string objectName in objectsSimple)
			{
				ArrayList listFields=new ArrayList();
				FieldInfo ObjField = root.GetType().GetField(objectName);
				if(ObjField!=null)
				{					
					object ObjInstance = null;
					// The instance is assigned even when the form has no data for it, so an
					// existing value is always replaced when the factory returns an object.
					ObjInstance = this.instanceFactory.CreateInstance(ObjField.FieldType.Name);
					if (ObjInstance != null) 
					{
						foreach (string field in FullScopeFieldNames)
						{
							string tempField=field;
							if(tempField.Contains("."))
							{
								tempField=field.Substring(0,field.LastIndexOf("."));
							}
							if(tempField == objectName || tempField.EndsWith("." + objectName))
							{
								listFields.Add(field);
								if(logger.IsDebugEnabled) logger.Debug("Field {0} belongs to Type:{1}",field,objectName);
							}
						}
						if(listFields.Count>0)
						{
							TalberenMappingData data = this.mappingDataCollection.GetDataForWebServiceField((string)listFields[0]);
							// If the first field's node is missing, the object stays empty but is
							// still assigned below.
							XmlNode TheParent = theParent.SelectSingleNode(".//my:" + data.FormField,CurrentNamespace);
							if(TheParent!=null)
							{
								SetLoopElements(ObjInstance, TheParent.ParentNode, listFields);
								ComposeLoops(TheParent.ParentNode,ObjInstance);
							}
						}
						else
						{
							// With no direct fields, nested content is searched for under the
							// current parent.
							ComposeLoops(theParent,ObjInstance);
						}
						ObjField.SetValue(root, ObjInstance);
					}

				}
			}
			trace_logger.Exiting();
		}

		/// <summary>
		/// Sets each listed web-service field, by its full path, on one instance from the matching
		/// direct child of CurrentNode. When that child is missing, only arrays of basic types are
		/// filled, from descendant nodes.
		/// </summary>
		private void SetLoopElements(object LoopInstance, XmlNode CurrentNode, ArrayList FieldsInLoop)
		{
			trace_logger.Entering();
			foreach (string field in FieldsInLoop)
			{
				TalberenMappingData data = mappingDataCollection.GetDataForWebServiceField(field);
				// A direct-child path without ".//" keeps same-named fields in nested sections
				// from being picked.
				XmlNode node = CurrentNode.SelectSingleNode("my:" + data.FormField, CurrentNamespace);
				ReflectionWrapper loopA = new ReflectionWrapper(LoopInstance);
				if(node!=null)
				{
					ReflectionWrapper loopWrapper = new ReflectionWrapper(LoopInstance);
					string webserviceFieldName = data.WebServiceField.Substring(data.WebServiceField.LastIndexOf('.') + 1);
					if (logger.IsDebugEnabled) logger.Info("Setting the value for field : {0} for webservice field {1}", field, data.WebServiceField);

					string nodeInnerText=node.InnerText;
					try
					{
						bool doChecking = false;
						
						#region SetFileContentData
						if (filecontent != null)
						{
							// For an attached form field, the text becomes the file name, and a
							// byte[] target receives the file bytes and skips the string
							// assignment below.
							if (filecontent.ContainsKey(data.FormField))
							{
								nodeInnerText = filecontent.GetFileName(data.FormField);
								if (loopWrapper.GetObjectType(data.WebServiceField) == typeof(byte[]))
								{
									loopWrapper.SetByteArrayValue(data.WebServiceField, filecontent.GetContent(data.FormField));
									doChecking = true;
								}
							}
							else if (loopWrapper.GetObjectType(data.WebServiceField) == typeof(byte[]))
							{
								// A byte[] field with no attachment is cleared to null.
								loopWrapper.SetByteArrayValue(data.WebServiceField, null);
								doChecking = true;
							}
						}
						#endregion

						#region CheckIfAttributeXsiNilIsTrue
						// With xsi:nil="true" (any case) and blank text, null is assigned, so the
						// target gets null instead of a conversion of an empty string; nil with
						// non-blank text keeps the text.
						if (doChecking == false)
						{
							XmlAttribute type = null;
							try
							{
								type = node.Attributes["xsi:nil"];
							}
							catch { }
							if (type != null)
							{
								if (type.Value.ToLower().Equals("true"))
								{
									if (nodeInnerText.Trim().Length == 0)
									{
										nodeInnerText = null;
									}
								}
							}


							loopWrapper.SetStringValue(data.WebServiceField, nodeInnerText);
						}
						#endregion
					}
					catch(Exception exc)
					{
						if (logger.IsDebugEnabled) logger.Info("Exception Thrown during webservice call while setting value of field " + data.WebServiceField + exc.ToString());
						// The rethrown message names the form field and carries the original
						// message.
						throw new Exception("Error in processing Field: " + data.FormField + "\n" + exc.Message);
					}
				}
				else
				{
					// For a missing child, only arrays of basic element types are built, from all
					// descendant nodes of that name; every other type is left unchanged.
					Type fieldType = loopA.GetObjectType(data.WebServiceField);
					
					if (fieldType != null)
					{
						bool isArray = fieldType.IsArray;

						bool BasicType = false;
						if(isArray==true)
								BasicType = SVCoreUtility.IsBasicType(fieldType.GetElementType().Name);

						if (isArray == true && BasicType == true)
						{
							XmlNodeList nodes = CurrentNode.SelectNodes(".//my:" + data.FormField, CurrentNamespace);
							if (nodes != null)
							{
								// Zero matching nodes gives an empty array that replaces the
								// field's value.
								Array tempArray = Array.CreateInstance(fieldType.GetElementType(), nodes.Count);
								for (int i = 0; i < nodes.Count; i++)
								{
									tempArray.SetValue(SVCoreUtility.ConvertObject(nodes[i].InnerText, fieldType.GetElementType().Name), i);
								}
								loopA.SetObjectValue(data.WebServiceField, tempArray);
							}
						}
					}
					else if (logger.IsDebugEnabled) logger.Info("Web service field : " + data.WebServiceField + " not mapped properly");
				}
			}
			trace_logger.Exiting();
		}
	
		/// <summary>
		/// Document mode starts at the my:myFields element; element mode starts at the given node.
		/// </summary>
		public void Compose()
		{
			trace_logger.Entering();
			XmlNode theParent;
			if(xmlDocument!=null)
				theParent=xmlDocument.SelectSingleNode("my:myFields",CurrentNamespace);
			else
			{
				XmlNode theComposeParent = xmlElement;
				theParent = theComposeParent;
			}
			if (logger.IsInfoEnabled) logger.Info("Going to call compose loop for first time");
			ComposeLoops(theParent,this.rootObject);
			trace_logger.Exiting();
		}

		/// <summary>
		/// Unlike Compose, this first sets the root object's own fields and then walks its arrays
		/// and nested objects.
		/// </summary>
		public void ComposeArrayParametrs()
		{
			trace_logger.Entering();
			string rootObjectType=this.rootObject.GetType().Name;
			XmlNode theParent;
			if(xmlDocument!=null)
				theParent=xmlDocument.SelectSingleNode("my:myFields",CurrentNamespace);
			else
			{
				XmlNode theComposeParent = xmlElement;
				theParent = theComposeParent;
			}
			if (logger.IsInfoEnabled) logger.Info("Going to call compose loop for first time");
			
			ArrayList listFields=new ArrayList();
			foreach (string field in FullScopeFieldNames)
			{
				string tempField=field;
				if(tempField.Contains("."))
				{
					tempField=field.Substring(0,field.LastIndexOf("."));
				}
					
				// This is a plain suffix test on the root type's short name. For example,
				// "Request.Order.Id" is trimmed to "Request.Order" and matches type Order; an
				// undotted "Order" also matches.
				if(tempField.EndsWith(rootObject.GetType().Name))
				{
					listFields.Add(field);
					if(logger.IsDebugEnabled) logger.Debug("Field {0} belongs to Loop:{1}",field,rootObjectType);
				}
			}
			// The root's fields are read from direct children of the start node.
			SetLoopElements(rootObject,theParent,listFields);
			ComposeLoops(theParent,this.rootObject);
			trace_logger.Exiting();
		}

	}
}
