/*
 * Holds the settings of a drop-down menu and its entries as read-only values. Each MenuDescriptor
 * receives its title, click script, access key, display flags, cell id and an array of
 * MenuItemDescriptor in one constructor call, and exposes them through get-only properties. Each
 * MenuItemDescriptor does the same for one entry's icon, text, scripts and group id. Neither class
 * checks or changes the values, so whatever the caller passes, including null, is what readers get
 * back.
 */
namespace ZenteVex.SharePoint.Control
{
	/// <summary>
	/// Logical descriptor of a menu that slides down when a user clicks on the Edit Dashboard link
	/// </summary>
	public class MenuDescriptor
	{
		private bool largeIconMode;
		private bool compactMode;
		private bool viewSelector;
		/// <summary>
		/// Holds the array reference passed to the constructor, not a copy, so the caller and every
		/// reader of Descriptors share one array.
		/// </summary>
		private MenuItemDescriptor[] menuItemDescriptors;
		private string title;
		private string onClick;
		private string accessKey;
		private string tdId;

		/// <summary>
		/// Arguments mix strings and bools, and an argument in the wrong string or bool position
		/// still compiles, so the order of the parameters must be followed.
		/// </summary>
		public MenuDescriptor(
			string theTitle,
			bool theLargeIconMode,
			bool theCompactMode,
			string theOnClick,
			string theAccessKey,
			bool theViewSelector,
			string theTdId,
			MenuItemDescriptor[] theMenuItemDescriptors)
		{
			title = theTitle;
			largeIconMode = theLargeIconMode;
			compactMode = theCompactMode;
			onClick = theOnClick;
			accessKey = theAccessKey;
			viewSelector = theViewSelector;
			tdId = theTdId;
			menuItemDescriptors = theMenuItemDescriptors;
		}

		public string AccessKey
		{
			get
			{
				return accessKey;
			}
		}

		public string Title
		{
			get
			{
				return title;
			}
		}

		public string OnClick
		{
			get
			{
				return onClick;
			}
		}

		/// <summary>
		/// Returns the stored array itself: replacing an element changes the menu for every later
		/// reader, and the result is null if null was passed in.
		/// </summary>
		public MenuItemDescriptor[] Descriptors
		{
			get
			{
				return menuItemDescriptors;
			}
		}

		public bool LargeIconMode
		{
			get
			{
				return largeIconMode;
			}
		}

		public bool CompactMode
		{
			get
			{
				return compactMode;
			}
		}

		public bool ViewSelector
		{
			get
			{
				return viewSelector;
			}
		}

		public string TdId
		{
			get
			{
				return tdId;
			}
		}
	}

	/// <summary>
	/// Logical representation of a menu item
	/// </summary>
	public class MenuItemDescriptor
	{
		private string iconSrc;
		private string onMenuClick;
		private string text;
		private string description;
		/// <summary>
		/// Kept as a string, not a bool; the class stores and returns it without parsing.
		/// </summary>
		private string hidden;
		private string textScript;
		private string iconScript;
		private string menuGroupId;

		/// <summary>
		/// All eight parameters are strings, so a swapped pair compiles and is stored under the
		/// wrong property without any error.
		/// </summary>
		public MenuItemDescriptor(string theIconSrc, string theOnMenuClick, string theText,
			string theDescription, string theHidden, string theTextScript,
			string theIconScript, string theMenuGroupId)
		{
			iconSrc = theIconSrc;
			onMenuClick = theOnMenuClick;
			text = theText;
			description = theDescription;
			hidden = theHidden;
			textScript = theTextScript;
			iconScript = theIconScript;
			menuGroupId = theMenuGroupId;
		}

		public string IconSrc
		{
			get
			{
				return iconSrc;
			}
		}

		public string OnMenuClick
		{
			get
			{
				return onMenuClick;
			}
		}

		public string Text
		{
			get
			{
				return text;
			}
		}

		public string Description
		{
			get
			{
				return description;
			}
		}

		public string Hidden
		{
			get
			{
				return hidden;
			}
		}

		public string TextScript
		{
			get
			{
				return textScript;
			}
		}

		public string IconScript
		{
			get
			{
				return iconScript;
			}
		}

		public string MenuGroupId
		{
			get
			{
				return menuGroupId;
			}
		}
	}
}
