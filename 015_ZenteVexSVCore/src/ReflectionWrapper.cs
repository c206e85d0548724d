using System;
using System.Reflection;

namespace ZenteVex.SVCore
{
	/// <summary>
	/// Reads and writes the public fields and properties of an object by name. A dotted name such
	/// as "Request.Credentials.User" is followed member by member; a leading part that the object
	/// does not hold (the name of the object itself or of an enclosing loop) is passed over, and a
	/// null member on the way is created when a value is set.
	/// </summary>
	public class ReflectionWrapper
	{
		private object target;

		public ReflectionWrapper(object theObject)
		{
			this.target = theObject;
		}

		private static MemberInfo FindMember(Type theType, string theName)
		{
			MemberInfo member = theType.GetField(theName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			if (member == null)
				member = theType.GetProperty(theName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			return member;
		}

		private static Type MemberType(MemberInfo theMember)
		{
			return theMember is FieldInfo ? ((FieldInfo)theMember).FieldType : ((PropertyInfo)theMember).PropertyType;
		}

		private static object GetMemberValue(MemberInfo theMember, object theObject)
		{
			return theMember is FieldInfo ? ((FieldInfo)theMember).GetValue(theObject) : ((PropertyInfo)theMember).GetValue(theObject, null);
		}

		private static void SetMemberValue(MemberInfo theMember, object theObject, object theValue)
		{
			if (theMember is FieldInfo)
				((FieldInfo)theMember).SetValue(theObject, theValue);
			else
				((PropertyInfo)theMember).SetValue(theObject, theValue, null);
		}

		/// <summary>
		/// Finds the object that holds the last part of the name and that member. With create, null
		/// members on the way are filled with new instances; otherwise a null on the way gives a null
		/// owner.
		/// </summary>
		private MemberInfo Resolve(string theName, bool create, out object theOwner)
		{
			string[] parts = theName.Split('.');
			object current = this.target;
			theOwner = null;
			for (int i = 0; i < parts.Length; i++)
			{
				if (current == null)
					return null;
				MemberInfo member = FindMember(current.GetType(), parts[i]);
				if (i == parts.Length - 1)
				{
					theOwner = current;
					return member;
				}
				if (member == null)
					continue;
				object next = GetMemberValue(member, current);
				if (next == null && create)
				{
					next = Activator.CreateInstance(MemberType(member));
					SetMemberValue(member, current, next);
				}
				current = next;
			}
			return null;
		}

		public bool DoesFieldExist(string theName)
		{
			object owner;
			return Resolve(theName, false, out owner) != null;
		}

		public Type GetObjectType(string theName)
		{
			object owner;
			MemberInfo member = Resolve(theName, false, out owner);
			return member == null ? null : MemberType(member);
		}

		public object GetObjectValue(string theName)
		{
			object owner;
			MemberInfo member = Resolve(theName, false, out owner);
			return member == null || owner == null ? null : GetMemberValue(member, owner);
		}

		public string GetStringValue(string theName)
		{
			object value = GetObjectValue(theName);
			return value == null ? null : value.ToString();
		}

		public void SetObjectValue(string theName, object theValue)
		{
			object owner;
			MemberInfo member = Resolve(theName, true, out owner);
			if (member == null)
				throw new MissingMemberException(this.target.GetType().FullName, theName);
			SetMemberValue(member, owner, theValue);
		}

		/// <summary>
		/// The text is converted to the member's type first, for example "12" to an Int32.
		/// </summary>
		public void SetStringValue(string theName, string theValue)
		{
			Type type = GetObjectType(theName);
			object value = theValue;
			if (type != null && type != typeof(string) && theValue != null)
			{
				if (type.IsEnum)
					value = Enum.Parse(type, theValue, true);
				else
					value = SVCoreUtility.ConvertObject(theValue, (Nullable.GetUnderlyingType(type) ?? type).FullName);
			}
			SetObjectValue(theName, value);
		}

		public void SetByteArrayValue(string theName, byte[] theValue)
		{
			SetObjectValue(theName, theValue);
		}
	}
}
