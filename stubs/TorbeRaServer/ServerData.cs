// Stand-in for the TorbeRa school platform's database: the data file the stand-in server reads
// at start (login, school context, school years, grade levels, users and their relationships).
using System;
using System.Collections.Generic;
using System.IO;
using clBLL.nP3Engine;
using clBLL.nSchoolInfo;
using clBLL.nSync;
using clEnum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace TorbeRaServer
{
    internal class ServerData
    {
        public LoginData Login { get; set; }
        public Dictionary<string, bool> Integration { get; set; }
        public SchoolContext SchoolContext { get; set; }
        public string SchoolName { get; set; }
        public List<SchoolYear> SchoolYears { get; set; }
        public List<GradeLevel> GradeLevels { get; set; }
        public bool UseLegacyBusinessProcessing { get; set; }
        public Guid? LastChangeSetId { get; set; }

        /// <summary>One entry a pair; each user's RelationshipList is built from these when served.</summary>
        public List<RelationshipData> Relationships { get; set; }

        /// <summary>AuditDate is the user's change date; a non-empty vendor_external_id is a link made before start.</summary>
        public List<UserExtendedSync> Users { get; set; }

        /// <summary>Used for the data file and every answer: enums by name, SchoolInfo.Timezone as "DatabaseTimezone".</summary>
        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings()
        {
            ContractResolver = new PlatformContractResolver(),
            Converters = { new StringEnumConverter() }
        };

        public static ServerData Load(string path)
        {
            ServerData data = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(path), JsonSettings);
            data.Integration = data.Integration ?? new Dictionary<string, bool>() { { "enabled", true }, { "installed", true } };
            data.SchoolContext = data.SchoolContext ?? new SchoolContext();
            data.SchoolContext.SchoolInfo = data.SchoolContext.SchoolInfo ?? new SchoolInfo() { SchoolName = data.SchoolName };
            data.SchoolYears = data.SchoolYears ?? new List<SchoolYear>();
            data.GradeLevels = data.GradeLevels ?? new List<GradeLevel>();
            data.Relationships = data.Relationships ?? new List<RelationshipData>();
            data.Users = data.Users ?? new List<UserExtendedSync>();

            // The plug-in walks these lists without null checks.
            foreach (UserExtendedSync user in data.Users)
            {
                user.RoleList = user.RoleList ?? new List<RoleSync>();
                user.AddressList = user.AddressList ?? new List<clBLL.nUserManagement.AddressExtended>();
                user.PhoneList = user.PhoneList ?? new List<clBLL.nUserManagement.Phone>();
                user.EducationList = user.EducationList ?? new List<clBLL.nUserManagement.Education>();
                user.OccupationList = user.OccupationList ?? new List<clBLL.nUserManagement.Occupation>();
            }

            return data;
        }
    }

    internal class LoginData
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string VendorKey { get; set; }
        public int UserId { get; set; }
    }

    /// <summary>
    /// A relationship between two users. The same entry goes into both users' lists; the plug-in
    /// reads it from the side of RelationshipSync.UserId (short_description1 describes user_id1).
    /// </summary>
    internal class RelationshipData
    {
        public int user_id1 { get; set; }
        public int user_id2 { get; set; }
        public cEnum.eUserRelationship rel_id { get; set; }
        public string short_description1 { get; set; }
        public string short_description2 { get; set; }
    }

    internal class PlatformContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            return propertyName == "Timezone" ? "DatabaseTimezone" : base.ResolvePropertyName(propertyName);
        }
    }
}
