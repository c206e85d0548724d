using System;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using ZenteVex.SVCore;
using ZenteVex.SVRemotable;

namespace ZenteVex.Form
{
    public class BasicInputTypesComposer
    {
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private ParameterInfo objParameterInfo;
        private bool blnIsEnum;
        private XmlNode objFormXml;
        private FileContent objAnyAttachments;
        private TalberenMappingDataCollection objMapping;
        private XmlNamespaceManager objNamespace;

        public BasicInputTypesComposer(ParameterInfo pobjParam, XmlNode pobjFormXml, FileContent pobjAnyAttachments, TalberenMappingDataCollection pobjMapping, bool pblnIsEnum, XmlNamespaceManager pobjNamespace)
        {
            objParameterInfo = pobjParam;
            objFormXml = pobjFormXml;
            objAnyAttachments = pobjAnyAttachments;
            objMapping = pobjMapping;
            objNamespace = pobjNamespace;
            blnIsEnum = pblnIsEnum;
        }

        /// <summary>
        /// Builds a call argument for a mapped web-service field from the form XML or the
        /// attachments. For arrays, fields mapped as "name.sub" match as well. Returns null when
        /// nothing is found, or when the value is a file and the parameter is not byte[].
        /// </summary>
        public object GetUserInput(string pstrMappingField, Type pobjObjectType, bool pblnIsArray)
        {
            trace_logger.Entering();
            object objInput = null;
            string objValue = string.Empty;
            bool blnIsFile = false;


            //WHEN BASIC TYPE CONTROL IS PART OF CHOICE CONTROLS
            //PROCESS THEM AND THEN RETURN THEM

            foreach (TalberenMappingData objMapData in objMapping)
            {
                // The break statements below end the search at the first matching mapping, whether
                // or not a value was found.
                if (objMapData.WebServiceField.Equals(pstrMappingField) || (pblnIsArray && objMapData.WebServiceField.StartsWith(pstrMappingField + ".")))
                {
                    if (objAnyAttachments == null || (objAnyAttachments != null && !objAnyAttachments.ContainsKey(objMapData.FormField)))
                    {
                        // Lower-casing the type name makes "Byte[]" compare equal to "byte[]", so
                        // byte[] parameters skip text handling.
                        if (!pobjObjectType.Name.ToLower().Equals("byte[]",StringComparison.CurrentCultureIgnoreCase))
                        {
                            logger.Info("Not a byte array");
                            //IF ITS AN ARRAY OF BASIC TYPE, OBTAIN RELEVANT ARRAY.
                            //CREATE AN ARRAY INSTANCE BASED ON ACTUAL TYPE
                            //AND USE IT AS SOAP PROXY PARAMETER
                            if (pblnIsArray)
                            {
                                logger.Info("Going to process an array of basic type");

                                //GET SIMILAR NODE LIST
                                XmlNodeList x = objFormXml.SelectNodes(".//my:" + objMapData.FormField, objNamespace);
                                if (x == null) break;
                                int numArrayElements = x.Count;
                                if(numArrayElements <= 0) break;


                                //ACTUAL TYPE OF PARAMETER
                                Type t = pobjObjectType.GetElementType();
                                // Nullable element types are unwrapped because
                                // ConvertObject works with the underlying type, e.g. int? becomes
                                // int; the array keeps the declared element type.
                                Type nt = Nullable.GetUnderlyingType(t);
                                if (nt != null)
                                    t = nt;
                                //CREATE ARRAY INSTANCE OF ACTUAL TYPE
                                Array arrBasicTypes = Array.CreateInstance(pobjObjectType.GetElementType(), x.Count);

                                //PUSH ARRAY ELEMENTS INTO THE ARRAY

                                for (int i = 0; i < numArrayElements; i++)
                                {
                                    XmlNode z = x[i];
                                    if (z != null)
                                    {
                                        string strVal = x[i].InnerText;
                                        arrBasicTypes.SetValue(SVCoreUtility.ConvertObject(strVal, t.Name), i);
                                    }
                                    // Set inside the loop, so any non-empty node list gives an
                                    // array whose length equals the node count; null nodes leave
                                    // the element type's default.
                                    objInput = arrBasicTypes;
                                }


                                break;//SOME ARRAY, BREAK OUTER FOREACH
                            }


                            XmlNode y = null;
                            if (objFormXml != null)
                            {
                                y = objFormXml.SelectSingleNode(".//my:" + objMapData.FormField, objNamespace);
                            }

                            if (y == null) break;
                            objValue = y.InnerText;
                            if (string.IsNullOrEmpty(objValue)) break;

                            logger.Info("User entered:" + objValue);

                            // Only the text is kept here; conversion happens after the loop so
                            // that enum and plain types share one path.
                            break;
                        }
                        //BYTE ARRAY FOUND
                        //DUMMY OPERATION..USED LATER TO STOP 
                        //ENUM AND BASIC TYPE EVALUATION
                        blnIsFile = true;
                        break;
                    }
                    else
                    {
                        logger.Info("Processing byte array");
                        //SOMEWHERE INSIDE CHOICE TYPE IS ALSO A FILE
                        //THIS IS KIND OF A DUMMY OPERATION..JUST TO STOP 
                        //BASIC AND ENUM TYPE EVALUATION,,,BECAUSE THAJ WILL BE
                        //DONE BY ANOTHER FUNCTION
                        blnIsFile = true;

                        byte[] obFile = objAnyAttachments.GetContent(objMapData.FormField);
                        if (obFile == null) break;

                        objInput = obFile;
                        break;
                    }
                }
            }


            //ENUM OBJECT OR COMPLETELY NORMAL OBJECT
            //IN NORMAL CASE JUST RETURN OBTAINED TEXT
            //BUT IN ENUM CASE USE REFLECTION TO GET THE ENUM VALUES

            if (!(blnIsFile) && !pblnIsArray)
            {
                if (!blnIsEnum)
                {
                    logger.Info("Not an enum");

                    if(objParameterInfo.ParameterType.IsByRef && string.IsNullOrEmpty(objValue)
                        && !objParameterInfo.ParameterType.GetElementType().Equals(typeof(string)))
                    {
                        // An empty value for a by-ref non-string parameter becomes the default
                        // instance of the referenced type, e.g. 0 for ref int, rather than going
                        // through conversion.
                        objInput = Activator.CreateInstance(objParameterInfo.ParameterType.GetElementType());
                    }
                    else
                    {
                        objInput = SVCoreUtility.ConvertObject(objValue, pobjObjectType.Name);
                    }
                }
                else
                {

                    logger.Info("Its an enum");

                    // objValue is found by SharePoint UI.
                    // It is actually the value of the enum element, not the name of the enum element.
                    // To find matching enum value, it should be compared to the value of enum elements,
                    // not to their names.
                    //
                    // Name conversion for enum member is not made in generated code (WS2K5).

                    Array enumValues = Enum.GetValues(this.objParameterInfo.ParameterType);
                    bool found = false;
                    for (int e = 0; e < enumValues.Length; e++)
                    {
                        string enumMemberValue = enumValues.GetValue(e).ToString();
                        if(enumMemberValue.Equals(objValue.ToString()))
                        {
                            found = true;
                            objInput = enumValues.GetValue(e);
                            logger.Info("Found match in first loop");
                            break;
                        }
                    }
                    // To satisfy backward compatibility, try some other matching algorithm.
                    if(!found)
                    {
                        logger.Info("Can't find match with first loop");
                        // Second attempt for members named with an "Item" prefix, e.g. form value
                        // "5" matches member Item5. With no match in either loop the result is
                        // null.
                        objValue = "Item" + objValue;
                        for (int e = 0; e < enumValues.Length; e++)
                        {
                            string enumMemberValue = enumValues.GetValue(e).ToString();
                            if (enumMemberValue.Equals(objValue.ToString()))
                            {
                                objInput = enumValues.GetValue(e);
                                found = true;
                                logger.Info("Found match in second loop");
                                break;
                            }
                        }
                    }
                }
            }

            trace_logger.Exiting();
            return objInput;
        }
    }
}
