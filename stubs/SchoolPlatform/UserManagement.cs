// Stand-in for the school platform's user detail contracts (clBLL.nUserManagement): addresses,
// phones, education and occupations of a user, with the members the plug-in uses.
using System;

namespace clBLL.nUserManagement
{
    public class AddressExtended
    {
        public int address_id { get; set; }
        public string address_type { get; set; }
        public string addressline1 { get; set; }
        public string addressline2 { get; set; }
        public string addressline3 { get; set; }
        public string city { get; set; }
        public string state_short { get; set; }
        public string province { get; set; }
        public string region { get; set; }
        public string zip { get; set; }
        public string country { get; set; }
        public bool? primary_ind { get; set; }
        public string vendor_external_id { get; set; }
    }

    public class Phone
    {
        public int phone_index_id { get; set; }
        public string phone_type { get; set; }
        public string phone_number { get; set; }
        public string vendor_external_id { get; set; }
    }

    public class Education
    {
        public int? id { get; set; }
        public string school { get; set; }
        public string grad_year { get; set; }
        public string degree { get; set; }
        public string major { get; set; }
        public string field { get; set; }
        public int? sort_order { get; set; }
        public string vendor_external_id { get; set; }
    }

    public class Occupation
    {
        public int? UserOccupatoinId { get; set; }
        public string business_name { get; set; }
        public string business_url { get; set; }
        public string job_title { get; set; }
        public string occupation { get; set; }
        public string industry { get; set; }
        public DateTime begin_date { get; set; }
        public DateTime end_date { get; set; }
        public bool? current { get; set; }
        public string vendor_external_id { get; set; }
    }
}
