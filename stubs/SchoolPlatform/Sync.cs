// Stand-in for the school platform's sync data contracts (clBLL.nSync): the user, role and
// relationship records its REST API sends, with the members the plug-in uses.
using System;
using System.Collections.Generic;
using clBLL.nUserManagement;
using clDAL.nBusObjInterfaces.nUserManagement;

namespace clBLL.nSync
{
    public class UserExtendedSync
    {
        public int? user_id { get; set; }
        public int? ID { get; set; }
        public string host_id { get; set; }
        public string vendor_external_id { get; set; }
        public string firstname { get; set; }
        public string middlename { get; set; }
        public string lastname { get; set; }
        public string maidenname { get; set; }
        public string nickname { get; set; }
        public string prefix { get; set; }
        public string suffix { get; set; }
        public string gender { get; set; }
        public DateTime dob { get; set; }
        public string email { get; set; }
        public string cc_email { get; set; }
        public string personal_web { get; set; }
        public string living_status { get; set; }
        public string Ethnicity { get; set; }
        public string Religion { get; set; }
        public bool? deceased { get; set; }
        public DateTime? deceased_date { get; set; }
        public string ProfileUrl { get; set; }
        public string StudentDisplay { get; set; }
        public DateTime EnrollDate { get; set; }
        public DateTime DepartDate { get; set; }
        public DateTime LastSyncDate { get; set; }
        public DateTime AuditDate { get; set; }
        public cStudentInfoBase StudentInfo { get; set; }
        public List<RoleSync> RoleList { get; set; }
        public List<RelationshipSync> RelationshipList { get; set; }
        public List<AddressExtended> AddressList { get; set; }
        public List<Phone> PhoneList { get; set; }
        public List<Education> EducationList { get; set; }
        public List<Occupation> OccupationList { get; set; }
    }

    public class RoleSync
    {
        public int base_role_id { get; set; }
        public string role_description { get; set; }
        public DateTime ModifyDate { get; set; }
    }

    public class RelationshipSync
    {
        public int UserId { get; set; }
        public int? user_id1 { get; set; }
        public int? user_id2 { get; set; }
        public byte? rel_id { get; set; }
        public string short_description1 { get; set; }
        public string short_description2 { get; set; }
        public string RelatedUserVendorId { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
    }

    public class FullSync
    {
        public List<UserExtendedSync> Users { get; set; }
        public int TotalRecords { get; set; }
    }

    public class UserExtendedSyncLink
    {
        public string ExternalID { get; set; }
        public int ID { get; set; }
    }
}
