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
        private Assembly proxyAssembly;
        private string proxyWsdl;

        public string Wsdl { get; set; }
        public string MethodName { get; set; }
        public string AssemblyTemporaryPath { get; set; }
        public ICredentials Credentials { get; set; }
        public ICredentials WsdlCredentials { get; set; }
        public IProxyModifier ProxyModifier { get; set; }

        /// <summary>The values of the out and ref parameters after the last call, in their order.</summary>
        public ArrayList OutParameters { get; private set; } = new ArrayList();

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
            foreach (Type type in ProxyAssembly.GetTypes())
            {
                if (!typeof(SoapHttpClientProtocol).IsAssignableFrom(type))
                    continue;
                MethodInfo method = type.GetMethod(MethodName);
                if (method == null)
                    continue;
                SoapHttpClientProtocol client = (SoapHttpClientProtocol)Activator.CreateInstance(type);
                if (Credentials != null)
                    client.Credentials = Credentials;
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
                    object result = method.Invoke(client, args);
                    OutParameters = new ArrayList();
                    for (int i = 0; i < declared.Length; i++)
                    {
                        if (declared[i].ParameterType.IsByRef)
                            OutParameters.Add(args[i]);
                    }
                    return result;
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
            throw new MissingMethodException("The web service at " + Wsdl + " has no method " + MethodName);
        }

        private Assembly ProxyAssembly
        {
            get
            {
                if (proxyAssembly == null || proxyWsdl != Wsdl)
                {
                    proxyAssembly = BuildProxy();
                    proxyWsdl = Wsdl;
                }
                return proxyAssembly;
            }
        }

        private Assembly BuildProxy()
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

            CSharpCodeProvider provider = new CSharpCodeProvider();
            StringWriter source = new StringWriter();
            provider.GenerateCodeFromCompileUnit(unit, source, new CodeGeneratorOptions());
            string code = source.ToString();
            if (ProxyModifier != null)
                code = ProxyModifier.Modify(code);

            CompilerParameters options = new CompilerParameters(new string[] { "System.dll", "System.Xml.dll", "System.Web.Services.dll", "System.Data.dll" });
            options.GenerateInMemory = true;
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
    }
}
