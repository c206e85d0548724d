/*
 * Configures the static AutoMapper instance with maps from an IDataReader row to the client's
 * model types, and offers helpers that read rows through those maps. AutoMap must run before
 * MapRows, because MapRows uses the static mapper and the maps exist only after Initialize. Each
 * map names the members whose column names differ from the member names and sends every other
 * member through ReadByName, which looks up a column of the same name while ignoring case.
 * ReadAsBoolean turns the presence of text in a column into a boolean. The flag mblnMapped is the
 * only shared state, and it keeps the configuration to a single Initialize call.
 */
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;

namespace Talberen.Central.Client.Helpers
{
    /// <summary>
    /// The class is static so that ReadAsBoolean and ReadByName can be extension methods on
    /// AutoMapper's member configuration expression.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// The first AutoMap call sets this to true, and later calls read it to skip configuration.
        /// </summary>
        private static bool mblnMapped;

        /// <summary>
        /// Sql configuration Model mapper
        /// </summary>
        public static void AutoMap()
        {
            // The static mapper is configured once, through Initialize; repeated calls add nothing.
            if (!mblnMapped)
            {
                // The flag is raised before Initialize runs, so if configuring throws, later
                // AutoMap calls still skip it and the mapper is left without these maps.
                mblnMapped = true;
                // Within each map, a member given its own ForMember reads its named column, and
                // ForAllOtherMembers covers only the members left over, so an explicit column name
                // wins over the by-name lookup. SncMode in the SapServerConfiguration map has no
                // column of its own and is derived from SNCPartnerName.
                Mapper.Initialize(cfg => {
                ///Role
                cfg.CreateMap<IDataReader, Role>().ForMember(dest => dest.RoleName, opt => opt.MapFrom(src => src["DisplayName"])).
                    ForAllOtherMembers(opt => opt.ReadByName());
                ///User
                cfg.CreateMap<IDataReader, User>().ForMember(dest => dest.Name, opt => opt.MapFrom(src => src["CREATEDBY"])).
                    ForAllOtherMembers(opt => opt.ReadByName());
                ///Document Libraries
                cfg.CreateMap<IDataReader, DocumentLibrary>().ForMember(dest => dest.ServerRelativeUrl, opt => opt.MapFrom(src => src["Url"])).
                    ForAllOtherMembers(opt => opt.ReadByName());
                ///Document Libraries Content Types
                cfg.CreateMap<IDataReader, IEnumerable<ContentType>>().ConvertUsing(src => src["ContentTypes"].ToString().Split(';').OfType<ContentType>().ToList());
                ///Task informnation
                cfg.CreateMap<IDataReader, Task>().
                    ForMember(dest => dest.Status, opt => opt.MapFrom(src => src["ows_Status"])).
                    ForMember(dest => dest.Title, opt => opt.MapFrom(src => src["ows_Title"])).
                    ForMember(dest => dest.PercentComplete, opt => opt.MapFrom(src => src["ows_PercentComplete"])).
                    ForMember(dest => dest.Priority, opt => opt.MapFrom(src => src["ows_Priority"])).
                    ForMember(dest => dest.UniqueId, opt => opt.MapFrom(src => src["ows_UniqueId"])).
                    ForMember(dest => dest.CreatedDate, opt => opt.MapFrom(src => src["ows_Created Date"])).
                    ForMember(dest => dest.WorkflowLink, opt => opt.MapFrom(src => src["ows_WorkflowLink"])).
                    ForMember(dest => dest.Id, opt => opt.MapFrom(src => src["ows_Id"])).
                    ForAllOtherMembers(opt => opt.ReadByName());
                              
                //Sap Configuration
                cfg.CreateMap<IDataReader, SapServerConfiguration>().
                    ForMember(dest => dest.Client, opt => opt.MapFrom(src => src["Client"])).
                    ForMember(dest => dest.SystemId, opt => opt.MapFrom(src => src["SystemId"])).
                    ForMember(dest => dest.SapServerConfigurationId, opt => opt.MapFrom(src => src["ID"])).
                    ForMember(dest => dest.Description, opt => opt.MapFrom(src => src["DESCRIPTION"])).
                    ForMember(dest => dest.SystemName, opt => opt.MapFrom(src => src["SystemName"])).
                    ForMember(dest => dest.SystemNumber, opt => opt.MapFrom(src => src["SYSTEMNUMBER"])).
                    ForMember(dest => dest.AppServerAddress, opt => opt.MapFrom(src => src["AppServerAddress"])).
                    ForMember(dest => dest.MsgServerGroup, opt => opt.MapFrom(src => src["MsgServerGroup"])).
                    ForMember(dest => dest.MsgServerAddress, opt => opt.MapFrom(src => src["MsgServerAddress"])).
                    ForMember(dest => dest.SncPartnerName, opt => opt.MapFrom(src => src["SNCPartnerName"])).
                    ForMember(dest => dest.EpUrl, opt => opt.MapFrom(src => src["EPUrl"])).
                    ForMember(dest => dest.SncMode, opt => opt.ReadAsBoolean("SNCPartnerName")).
                    ForMember(dest => dest.RouterString, opt => opt.MapFrom(src => src["RouterString"])).
                    ForMember(dest => dest.LogonType, opt => opt.MapFrom(src => src["LogonType"])).
                    ForMember(dest => dest.SncLib, opt => opt.MapFrom(src => src["SNCLib"])).
                    ForMember(dest => dest.SncMyName, opt => opt.MapFrom(src => src["SNCMyName"])).
                    ForMember(dest => dest.SncQop, opt => opt.MapFrom(src => src["SNCQop"])).
                    ForMember(dest => dest.EpLogonUsing, opt => opt.MapFrom(src => src["EPLogonUsing"])).
                    ForMember(dest => dest.ServerTypeId, opt => opt.MapFrom(src => src["ServerTypeId"])).
                    ForAllOtherMembers(opt => opt.ReadByName());
                 

                //SAP users
                cfg.CreateMap<IDataReader, SapCredential>().
                     ForMember(dest => dest.Password, opt => opt.MapFrom(src => src["PASSWORD"])).
                     ForMember(dest => dest.SapServer, opt => opt.MapFrom(src => src["SAPSERVER"])).
                     ForMember(dest => dest.ServerType, opt => opt.MapFrom(src => src["SERVERTYPE"])).
                     ForMember(dest => dest.SapUserName, opt => opt.MapFrom(src => src["SAPUSERNAME"])).
                     ForMember(dest => dest.Language, opt => opt.MapFrom(src => src["LANGUAGE"])).
                     ForMember(dest => dest.SystemId, opt => opt.MapFrom(src => src["SYSTEMID"])).
                     ForMember(dest => dest.Client, opt => opt.MapFrom(src => src["CLIENT"])).
                     ForMember(dest => dest.UserLoginName, opt => opt.MapFrom(src => src["USERNAME"])).
                     ForMember(dest => dest.ConnectionString, opt => opt.MapFrom(src => src["CONNECTIONSTRING"])).
                    ForAllOtherMembers(opt => opt.ReadByName());
                
 
                //Feature flag
                cfg.CreateMap<IDataReader, ClientFeature>().
                    ForMember(dest => dest.ClientFeatureMasterId, opt => opt.MapFrom(src => src["CLIENTFEATUREID"])).
                    ForMember(dest => dest.Category, opt => opt.MapFrom(src => src["CATEGORY"])).
                    ForMember(dest => dest.ControlledByServer, opt => opt.MapFrom(src => src["CONTROLLEDBYSERVER"])).
                    ForMember(dest => dest.DefaultValue, opt => opt.MapFrom(src => src["DEFAULTVALUE"])).
                    ForMember(dest => dest.FeatureKey, opt => opt.MapFrom(src => src["FEATUREKEY"])).
                    ForAllOtherMembers(opt => opt.ReadByName());

                //Authorization object
                cfg.CreateMap<IDataReader, AuthorizationFields>().
                    ForMember(dest => dest.TableName, opt => opt.MapFrom(src => src["TABLENAME"])).
                    ForMember(dest => dest.ObjectName, opt => opt.MapFrom(src => src["OBJECTNAME"])).
                    ForMember(dest => dest.FieldName, opt => opt.MapFrom(src => src["FIELDNAME"])).
                    ForMember(dest => dest.FieldText, opt => opt.MapFrom(src => src["FIELDTEXT"])).
                    ForMember(dest => dest.AuthoText, opt => opt.MapFrom(src => src["AUTHOTEXT"])).
                    ForAllOtherMembers(opt => opt.ReadByName());

                ///Default Options Map related object
                cfg.CreateMap<IDataReader, Default>().
                    ForMember(dest => dest.Type, opt => opt.MapFrom(src => src["Type"])).
                    ForMember(dest => dest.Url, opt => opt.MapFrom(src => src["Url"])).
                    ForMember(dest => dest.ParentLibId, opt => opt.MapFrom(src => src["ParentLibId"])).
                    ForMember(dest => dest.ParentLibTitle, opt => opt.MapFrom(src => src["ParentLibTitle"])).
                    ForAllOtherMembers(opt => opt.ReadByName());

               
                });
            }
        }

        /// <summary>
        /// Maps a member to true when the named column holds a string of one or more characters and
        /// to false when it holds an empty string, so "abc" gives true and "" gives false.
        /// </summary>
        public static void ReadAsBoolean<TDestination, TMember>(this IMemberConfigurationExpression<IDataReader, TDestination, TMember> opt, string fieldName)
        {
            // GetOrdinal finds the column by name again for every row mapped, and GetString reads
            // it as text, so the column must hold string data.
            opt.MapFrom(reader => reader.GetString(reader.GetOrdinal(fieldName)).Length > 0);
        }

        /// <summary>
        /// Maps a destination member from the reader column of the same name (case ignored), as
        /// the mapper did for readers before it left them to a separate package; a missing column
        /// or a database null gives null.
        /// </summary>
        public static void ReadByName<TDestination>(this IMemberConfigurationExpression<IDataReader, TDestination, object> opt)
        {
            // The destination member's name is read once, when the map is configured, and the
            // lambda captures it for every row mapped later.
            string name = opt.DestinationMember.Name;
            opt.MapFrom(reader => ReadColumn(reader, name));
        }

        /// <summary>
        /// Returns the value of the first column, by ordinal, whose name equals the given name
        /// while ignoring case, so the member SystemId matches a column named SYSTEMID. If two
        /// columns differ only in case, the lower ordinal wins.
        /// </summary>
        private static object ReadColumn(IDataReader reader, string name)
        {
            // This is a linear search over all columns, and it is repeated for each by-name member
            // of each row.
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // OrdinalIgnoreCase compares character by character without culture rules, and a
                // database null is returned as null rather than DBNull.Value.
                if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                    return reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            // When no column has that name, the member is mapped from null instead of raising an
            // error, so model properties that a query does not select can still share one map.
            return null;
        }

        /// <summary>
        /// Maps each row of the reader with the reader's map for T.
        /// </summary>
        public static IEnumerable<T> MapRows<T>(IDataReader reader)
        {
            // Rows are collected into a list before returning, so the reader is read to its end
            // during this call and the result can be enumerated after the reader is closed. An
            // empty reader gives an empty list.
            List<T> rows = new List<T>();
            while (reader.Read())
            {
                // Each call maps the reader's current row, which exists only after Read has
                // returned true, and the loop condition ensures that.
                rows.Add(Mapper.Map<IDataReader, T>(reader));
            }
            return rows;
        }
    }
}
