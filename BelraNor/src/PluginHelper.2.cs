/*
 * Asks the session context, viewed as IBBCOMRoomate, to create the COM object named by progId, and
 * returns whatever that call produces.
 */
using Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor
{
    internal class PluginHelper
    {

        public static object CreateInSameApartment(IBBSessionContext sc, string progId)
        {
            var roommate = (IBBCOMRoomate) sc;

            var result = roommate.CreateObjectInSameApartment(progId);

            roommate = null;

            return result;
        }
    }
}
