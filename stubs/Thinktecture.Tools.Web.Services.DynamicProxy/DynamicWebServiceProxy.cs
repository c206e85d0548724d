// Stand-in for Thinktecture.Tools.Web.Services.DynamicProxy (the dynamic web-service proxy): it reads the WSDL,
// generates the client with Mono's ServiceDescriptionImporter, compiles it through CodeDom and calls one method.
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using Microsoft.CSharp;

namespace Thinktecture.Tools.Web.Services
{
    /// <summary>The client generated from the WSDL does not compile.</summary>
    public class DynamicCompilationException : Exception
    {
        public DynamicCompilationException(string message) : base(message)
        {
        }
    }
}

namespace Thinktecture.Tools.Web.Services.DynamicProxy
{
    /// <summary>Rewrites the generated client source before it is compiled.</summary>
    public interface IProxyModifier
    {
        string Modify(string s);
    }

    public class DynamicWebServiceProxy
    {
        private readonly ArrayList parameters = new ArrayList();
        private readonly ArrayList outParameters = new ArrayList();
        private Assembly proxyAssembly;
        private string proxyWsdl;
        private SoapHttpClientProtocol instance;

        public string Wsdl { get; set; }
        public string MethodName { get; set; }
        public string AssemblyTemporaryPath { get; set; }
        public ICredentials Credentials { get; set; }
        public ICredentials WsdlCredentials { get; set; }
        public IProxyModifier ProxyModifier { get; set; }
        /// <summary>Milliseconds; 0 keeps the client's default.</summary>
        public int Timeout { get; set; }
        /// <summary>Names the compiled client kept in AssemblyTemporaryPath, reused while it exists.</summary>
        public string CacheAssemblyName { get; set; }
        /// <summary>A SoapExtension that the generated client's methods run through.</summary>
        public Type WebServiceExtensionType { get; set; }
        /// <summary>Setting it to the current extension type takes that extension off.</summary>
        public Type RemoveWebServiceExtenstionType
        {
            get { return null; }
            set { if (WebServiceExtensionType == value) WebServiceExtensionType = null; }
        }

        /// <summary>The out parameters of the last call, in declaration order.</summary>
        public ArrayList OutParameters
        {
            get { return outParameters; }
        }

        /// <summary>The generated client that the calls go through.</summary>
        public object Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = (SoapHttpClientProtocol)Activator.CreateInstance(ClientType);
                }
                if (Credentials != null)
                    instance.Credentials = Credentials;
                if (Timeout > 0)
                    instance.Timeout = Timeout;
                return instance;
            }
        }

        /// <summary>The client method named by MethodName.</summary>
        public MethodInfo ConfiguredMethodInfo
        {
            get { return ClientType.GetMethod(MethodName); }
        }

        /// <summary>Deletes the compiled clients kept in thePath; returns the error text, or "".</summary>
        public static string ClearCache(string theWsdl, string thePath)
        {
            try
            {
                if (Directory.Exists(thePath))
                {
                    foreach (string file in Directory.GetFiles(thePath, "*.dll"))
                        File.Delete(file);
                }
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private Type ClientType
        {
            get
            {
                foreach (Type type in ProxyAssembly.GetTypes())
                {
                    if (typeof(SoapHttpClientProtocol).IsAssignableFrom(type) && (MethodName == null || type.GetMethod(MethodName) != null))
                        return type;
                }
                throw new MissingMethodException("The web service at " + Wsdl + " has no method " + MethodName);
            }
        }

        public void AddParameter(object value)
        {
            parameters.Add(value);
        }

        /// <summary>An instance of a type (by name or full name) that the WSDL declares.</summary>
        public object CreateInstance(string typeName)
        {
            foreach (Type type in ProxyAssembly.GetTypes())
            {
                if (type.Name == typeName || type.FullName == typeName)
                    return Activator.CreateInstance(type);
            }
            throw new TypeLoadException("Type '" + typeName + "' is not declared by " + Wsdl);
        }

        /// <summary>Calls MethodName with the added parameters; strings are converted to the parameter types.</summary>
        public object InvokeCall()
        {
            MethodInfo method = ConfiguredMethodInfo;
            ParameterInfo[] declared = method.GetParameters();
            object[] args = new object[declared.Length];
            for (int i = 0; i < declared.Length && i < parameters.Count; i++)
            {
                object value = parameters[i];
                Type target = declared[i].ParameterType;
                if (value is string && target != typeof(string) && typeof(IConvertible).IsAssignableFrom(target))
                    value = Convert.ChangeType(value, target);
                args[i] = value;
            }
            try
            {
                object result = method.Invoke(Instance, args);
                outParameters.Clear();
                for (int i = 0; i < declared.Length; i++)
                {
                    if (declared[i].IsOut)
                        outParameters.Add(args[i]);
                }
                return result;
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        private Assembly ProxyAssembly
        {
            get
            {
                if (proxyAssembly == null || proxyWsdl != Wsdl)
                {
                    string cached = String.IsNullOrEmpty(CacheAssemblyName) || String.IsNullOrEmpty(AssemblyTemporaryPath)
                        ? null : Path.Combine(AssemblyTemporaryPath.TrimEnd('\\', '/'), CacheAssemblyName + ".dll");
                    proxyAssembly = cached != null && File.Exists(cached) ? Assembly.LoadFrom(cached) : BuildProxy(cached);
                    proxyWsdl = Wsdl;
                    instance = null;
                }
                return proxyAssembly;
            }
        }

        private Assembly BuildProxy(string theCachedAssembly)
        {
            ServiceDescription description;
            if (File.Exists(Wsdl))
            {
                description = ServiceDescription.Read(Wsdl);
            }
            else
            {
                using (WebClient client = new WebClient())
                {
                    client.Credentials = WsdlCredentials;
                    using (Stream stream = client.OpenRead(Wsdl))
                        description = ServiceDescription.Read(stream);
                }
            }

            ServiceDescriptionImporter importer = new ServiceDescriptionImporter();
            importer.ProtocolName = "Soap";
            importer.Style = ServiceDescriptionImportStyle.Client;
            importer.AddServiceDescription(description, null, null);
            CodeNamespace ns = new CodeNamespace();
            CodeCompileUnit unit = new CodeCompileUnit();
            unit.Namespaces.Add(ns);
            ServiceDescriptionImportWarnings warnings = importer.Import(ns, unit);
            if ((warnings & ServiceDescriptionImportWarnings.NoCodeGenerated) != 0)
                throw new InvalidOperationException("No client could be generated from " + Wsdl + ": " + warnings);
            if (WebServiceExtensionType != null)
                AddExtension(ns);

            CSharpCodeProvider provider = new CSharpCodeProvider();
            StringWriter source = new StringWriter();
            provider.GenerateCodeFromCompileUnit(unit, source, new CodeGeneratorOptions());
            string code = source.ToString();
            if (ProxyModifier != null)
                code = ProxyModifier.Modify(code);

            CompilerParameters options = new CompilerParameters(new string[] { "System.dll", "System.Xml.dll", "System.Web.Services.dll", "System.Data.dll" });
            if (WebServiceExtensionType != null)
                options.ReferencedAssemblies.Add(WebServiceExtensionType.Assembly.Location);
            options.GenerateInMemory = theCachedAssembly == null;
            if (theCachedAssembly != null)
                options.OutputAssembly = theCachedAssembly;
            if (!String.IsNullOrEmpty(AssemblyTemporaryPath))
            {
                string dir = AssemblyTemporaryPath.TrimEnd('\\', '/');
                Directory.CreateDirectory(dir);
                options.TempFiles = new TempFileCollection(dir);
            }
            CompilerResults results = provider.CompileAssemblyFromSource(options, code);
            if (results.Errors.HasErrors)
                throw new DynamicCompilationException("The client for " + Wsdl + " does not compile: " + results.Errors[0]);
            return results.CompiledAssembly;
        }

        /// <summary>
        /// Puts every SOAP method of the generated client through WebServiceExtensionType, by an
        /// attribute class added to the generated code.
        /// </summary>
        private void AddExtension(CodeNamespace theNamespace)
        {
            CodeTypeDeclaration attribute = new CodeTypeDeclaration("DynamicProxySoapExtensionAttribute");
            attribute.BaseTypes.Add(typeof(SoapExtensionAttribute));
            CodeMemberProperty extensionType = new CodeMemberProperty();
            extensionType.Name = "ExtensionType";
            extensionType.Type = new CodeTypeReference(typeof(Type));
            extensionType.Attributes = MemberAttributes.Public | MemberAttributes.Override;
            extensionType.GetStatements.Add(new CodeMethodReturnStatement(new CodeTypeOfExpression(WebServiceExtensionType)));
            CodeMemberProperty priority = new CodeMemberProperty();
            priority.Name = "Priority";
            priority.Type = new CodeTypeReference(typeof(int));
            priority.Attributes = MemberAttributes.Public | MemberAttributes.Override;
            priority.GetStatements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(1)));
            priority.SetStatements.Add(new CodeSnippetStatement(""));
            attribute.Members.Add(extensionType);
            attribute.Members.Add(priority);
            foreach (CodeTypeDeclaration type in theNamespace.Types)
            {
                foreach (CodeTypeMember member in type.Members)
                {
                    bool soapMethod = false;
                    foreach (CodeAttributeDeclaration declaration in member.CustomAttributes)
                        soapMethod |= declaration.Name.EndsWith("SoapDocumentMethodAttribute") || declaration.Name.EndsWith("SoapRpcMethodAttribute");
                    if (member is CodeMemberMethod && soapMethod)
                        member.CustomAttributes.Add(new CodeAttributeDeclaration("DynamicProxySoapExtensionAttribute"));
                }
            }
            theNamespace.Types.Add(attribute);
        }
    }
}
