namespace ComposerFormPackager.Properties
{
	/// <summary>
	///   A strongly-typed resource class, for looking up localized strings, etc.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	internal class Resources {
		
		private static global::System.Resources.ResourceManager resourceMan;
		
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resources() {
		}
		
		/// <summary>
		///   Returns the cached ResourceManager instance used by this class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ComposerFormPackager.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		/// <summary>
		///   Overrides the current thread's CurrentUICulture property for all
		///   resource lookups using this strongly typed resource class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}
		
		internal static string AttachmentCustomControl {
			get {
				return ResourceManager.GetString("AttachmentCustomControl", resourceCulture);
			}
		}
		
		internal static string ctlAssignment {
			get {
				return ResourceManager.GetString("ctlAssignment", resourceCulture);
			}
		}
		
		internal static string ctlAttachment {
			get {
				return ResourceManager.GetString("ctlAttachment", resourceCulture);
			}
		}
		
		internal static string ctlButton {
			get {
				return ResourceManager.GetString("ctlButton", resourceCulture);
			}
		}
		
		internal static string ctlComment {
			get {
				return ResourceManager.GetString("ctlComment", resourceCulture);
			}
		}
		
		internal static string ctlCurrentUser {
			get {
				return ResourceManager.GetString("ctlCurrentUser", resourceCulture);
			}
		}
		
		internal static string ctlFormCompletionDelegation {
			get {
				return ResourceManager.GetString("ctlFormCompletionDelegation", resourceCulture);
			}
		}
		
		internal static string ctlFormDataExchange {
			get {
				return ResourceManager.GetString("ctlFormDataExchange", resourceCulture);
			}
		}
		
		internal static string ctlFormHierarchy {
			get {
				return ResourceManager.GetString("ctlFormHierarchy", resourceCulture);
			}
		}
		
		internal static string ctlFormName {
			get {
				return ResourceManager.GetString("ctlFormName", resourceCulture);
			}
		}
		
		internal static string ctlFormValidation {
			get {
				return ResourceManager.GetString("ctlFormValidation", resourceCulture);
			}
		}
		
		internal static string ctlHistory {
			get {
				return ResourceManager.GetString("ctlHistory", resourceCulture);
			}
		}
		
		internal static string ctlLookup {
			get {
				return ResourceManager.GetString("ctlLookup", resourceCulture);
			}
		}
		
		internal static string ctlProcess {
			get {
				return ResourceManager.GetString("ctlProcess", resourceCulture);
			}
		}
		
		internal static string ctlQuery {
			get {
				return ResourceManager.GetString("ctlQuery", resourceCulture);
			}
		}
		
		internal static string ctlSAPLookup {
			get {
				return ResourceManager.GetString("ctlSAPLookup", resourceCulture);
			}
		}
		
		internal static string ctlSAPService {
			get {
				return ResourceManager.GetString("ctlSAPService", resourceCulture);
			}
		}
		
		internal static string ctlSPUserMap {
			get {
				return ResourceManager.GetString("ctlSPUserMap", resourceCulture);
			}
		}
		
		internal static string ctlSPUsers {
			get {
				return ResourceManager.GetString("ctlSPUsers", resourceCulture);
			}
		}
		
		internal static string ctlUrl {
			get {
				return ResourceManager.GetString("ctlUrl", resourceCulture);
			}
		}
		
		internal static string ctlWebserviceLookup {
			get {
				return ResourceManager.GetString("ctlWebserviceLookup", resourceCulture);
			}
		}
		
		internal static string ctlWorkflowParticipant {
			get {
				return ResourceManager.GetString("ctlWorkflowParticipant", resourceCulture);
			}
		}
		
		internal static string dataConnection {
			get {
				return ResourceManager.GetString("dataConnection", resourceCulture);
			}
		}
		
		internal static string DataObject {
			get {
				return ResourceManager.GetString("DataObject", resourceCulture);
			}
		}
		
		internal static string Manifest {
			get {
				return ResourceManager.GetString("Manifest", resourceCulture);
			}
		}
		
		internal static string MySchema {
			get {
				return ResourceManager.GetString("MySchema", resourceCulture);
			}
		}
		
		internal static string MySchema_complexElement {
			get {
				return ResourceManager.GetString("MySchema_complexElement", resourceCulture);
			}
		}
		
		internal static string MySchema_Element {
			get {
				return ResourceManager.GetString("MySchema_Element", resourceCulture);
			}
		}
		
		internal static string RepeatCustomControl {
			get {
				return ResourceManager.GetString("RepeatCustomControl", resourceCulture);
			}
		}
		
		internal static string Sampledata {
			get {
				return ResourceManager.GetString("Sampledata", resourceCulture);
			}
		}
		
		internal static string SVCustomForm {
			get {
				return ResourceManager.GetString("SVCustomForm", resourceCulture);
			}
		}
		
		internal static string Template {
			get {
				return ResourceManager.GetString("Template", resourceCulture);
			}
		}
		
		internal static string View1 {
			get {
				return ResourceManager.GetString("View1", resourceCulture);
			}
		}
		
		internal static string wsSchema {
			get {
				return ResourceManager.GetString("wsSchema", resourceCulture);
			}
		}
	}
}
