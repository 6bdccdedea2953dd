// Stand-in for the school platform's data-layer contracts (clDAL.*): the vendor error log entry
// and the student details of a user, with the members the plug-in uses.
namespace clDAL.nLog
{
    public class cVendorExceptionLogMessage
    {
        public string vendor_key { get; set; }
        public string url { get; set; }
        public string client_os { get; set; }
        public string exception_message { get; set; }
        public string stack_trace { get; set; }
        public int major_version { get; set; }
    }
}

namespace clDAL.nBusObjInterfaces.nUserManagement
{
    public class cStudentInfoBase
    {
        public string GradYear { get; set; }
        public string GradeLevelDescription { get; set; }
    }
}
