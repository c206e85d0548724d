namespace ZenteVex.Core
{
	/// <summary>
	/// Configuration key names, SVItemProperty / SVItemKey type names and markup names shared
	/// across the product.
	/// </summary>
	public class Constants
	{
		// Configuration keys.
		public const string SQL_CONNECTION_KEY = "SqlConnection";
		public const string ADMIN_EMAIL_RETURN_ADDRESS_KEY = "AdminEmailReturnAddress";
		public const string ZENTEVEX_CONFIG_DIRECTORY_KEY = "ZenteVexConfigDirectory";
		public const string ZENTEVEX_IMPERSONATION_USERNAME_KEY = "SharePointImpersonationUsername";
		public const string ZENTEVEX_IMPERSONATION_PASSWORD_KEY = "SharePointImpersonationPassword";
		public const string ZENTEVEX_IMPERSONATION_DOMAIN_KEY = "SharePointImpersonationDomain";
		public const string PROCESS_STATUS_COLUMN_KEY = "ProcessStatusColumn";
		public const string PARTICIPANT_FORM_FILTER_KEY = "ParticipantFormFilter";
		public const string CATCH_ACCESS_DENIED_EXCEPTION_KEY = "CatchAccessDeniedException";
		public const string AUTO_DELETE_NON_ZENTEVEX_VERSIONS_KEY = "AutoDeleteNonZenteVexVersions";

		// SVItemProperty types and keys.
		public const string ITEM_PROPERTY_ITEM_DATA_TYPE = "ItemData";
		public const string ITEM_PROPERTY_CACHE_TYPE = "Cache";
		public const string ITEM_PROPERTY_MASTER_SYNC_TYPE = "MasterSync";
		public const string ITEM_KEY_IMAGE_DIRECTORY_TYPE = "ImageDirectory";
		public const string APPROVED_VERSION_KEY = "ApprovedVersion";
		public const string REVERTED_VERSION_KEY = "RevertedVersion";

		// SVItemKey types.
		public const string ITEM_KEY_NODE_CACHE_TYPE = "NodeCache";
		public const string ITEM_KEY_NODE_CACHE_BOUNDARY_TICKS_TYPE = "NodeCacheBoundaryTicks";

		/// <summary>
		/// Bytes of random salt in a tamper signature.
		/// </summary>
		public const int SALT_SIZE = 16;

		/// <summary>
		/// Prefix of the tokens that stand in for hidden field values while a form is rendered.
		/// </summary>
		public const string HIDDEN_FIELD_PREFIX = "SVHiddenField_";

		/// <summary>
		/// Element id prefix of a task list web part's table; the web part id follows.
		/// </summary>
		public const string TASK_LIST_TABLE_ROOT = "SVTaskListTable_";
	}
}
