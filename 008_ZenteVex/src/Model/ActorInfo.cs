using System;

namespace ZenteVex.Model
{
	/// <summary>
	/// One user taking part in a process: login name, display name and email, with the hash of
	/// the login name that identifies the user in form markup. Serialized as ActorInfo elements
	/// (UserId, UserName, UserLoginName, UserEmail) by the web service performer resolvers.
	/// </summary>
	[Serializable]
	public class ActorInfo
	{
		private int index;
		private string userId;
		private string userLoginName;
		private string userName;
		private string userEmail;
		private bool selected;

		public ActorInfo()
		{
		}

		public ActorInfo(int theIndex, string theUserId, string theUserLoginName, string theUserName, string theUserEmail)
			: this(theIndex, theUserId, theUserLoginName, theUserName, theUserEmail, false)
		{
		}

		public ActorInfo(int theIndex, string theUserId, string theUserLoginName, string theUserName, string theUserEmail, bool theSelected)
		{
			index = theIndex;
			userId = theUserId;
			userLoginName = theUserLoginName;
			userName = theUserName;
			userEmail = theUserEmail;
			selected = theSelected;
		}

		public ActorInfo(ActorInfo theActorInfo)
			: this(theActorInfo.index, theActorInfo.userId, theActorInfo.userLoginName, theActorInfo.userName, theActorInfo.userEmail, theActorInfo.selected)
		{
		}

		public string UserId { get { return userId; } set { userId = value; } }

		public string UserName { get { return userName; } set { userName = value; } }

		public string UserLoginName { get { return userLoginName; } set { userLoginName = value; } }

		public string UserEmail { get { return userEmail; } set { userEmail = value; } }

		public bool Selected { get { return selected; } set { selected = value; } }
	}
}
