/*
 * Revision step that copies the six deprecated role values from EmployeeSettings into RoleSettings
 * and saves them. It does this only when RoleSettings.EmployeesDeprecated is true; otherwise
 * nothing changes.
 */
namespace BelraNor.Settings.Revisions
{
    public class SetEmployeeRoles : IRevision
    {
        public void Process()
        {
            RoleSettings rSettings = PluginMain.RoleSettings;
            if (rSettings.EmployeesDeprecated)
            {
                EmployeeSettings eSettings = PluginMain.EmployeeSettings;
                rSettings.ActivityLeader = eSettings.ActivityLeaderDeprecated;
                rSettings.Advisor = eSettings.AdvisorDeprecated;
                rSettings.Coach = eSettings.CoachDeprecated;
                rSettings.DormSupervisor = eSettings.DormSupervisorDeprecated;
                rSettings.NonTeachingStaff = eSettings.NonTeachingStaffDeprecated;
                rSettings.Teacher = eSettings.TeacherDeprecated;
                rSettings.Save(PluginMain.SessionContext);
            }
        }
    }
}
