/*
 * Getter-style contract for a performer definition: team flag, name, description, role, user,
 * performer type, options table, identifier and role-resolution strings.
 */
using System.Collections;

namespace ZenteVex.WorkFlow
{
	public interface IWFPerformerDef
	{
		bool getTeam();

		string getName();

		string getDescription();

		string getRole();

		string getUser();

		WFPerformerType getType();

		/// <summary>
		/// Options come back as a non-generic Hashtable, so keys and values are untyped objects.
		/// </summary>
		Hashtable getOptionsHashtable();

        string getUniqueIdentifier();

        string getRoleResolution();

        string getRoleResolutionArguments();

    }
}
