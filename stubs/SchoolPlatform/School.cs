// Stand-in for the school platform's school-level contracts: the web app's school context
// (clBLL.nP3Engine), school years and grade levels (clBLL.nSchoolInfo) and the login answer
// (clBLL.nSecurity), with the members the plug-in uses.
using System;
using System.Globalization;
using clEnum;

namespace clBLL.nP3Engine
{
    public class SchoolContext
    {
        public SchoolInfo SchoolInfo { get; set; }
        public SchoolCulture Culture { get; set; }
    }

    public class SchoolInfo
    {
        public string SchoolName { get; set; }

        /// <summary>The school server's local wall-clock time when the context was read.</summary>
        public DateTime? ServerDateTime { get; set; }

        /// <summary>Time zone id as TimeZoneInfo.FindSystemTimeZoneById takes it; sent as "DatabaseTimezone".</summary>
        public string Timezone { get; set; }

        public string AppCultureName { get; set; }
    }

    public class SchoolCulture
    {
        public CultureInfo Culture { get; set; }
    }
}

namespace clBLL.nSchoolInfo
{
    public class SchoolYear
    {
        public DateTime end_school_year { get; set; }
    }

    public class GradeLevel
    {
        public string grade_name { get; set; }
        public cEnum.GradeLevelPromotion? PromoteToCode { get; set; }
    }
}

namespace clBLL.nSecurity
{
    public class LoginContext
    {
        public string Token { get; set; }
        public int UserId { get; set; }
    }
}
