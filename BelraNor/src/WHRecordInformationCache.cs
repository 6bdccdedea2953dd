using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;
using clBLL.nSync;

namespace BelraNor
{
    /// <summary>
    /// Handles caching of torbera record information.
    /// </summary>
    internal class WHRecordInformationCache
    {
        /// <summary>
        /// Cache of existing record information.
        /// Keyed by user ID.
        /// </summary>
        private Dictionary<int, WHRecordInformation> _informationCache = new Dictionary<int, WHRecordInformation>();

        /// <summary>
        /// Default constructor.
        /// </summary>
        public WHRecordInformationCache()
        {

        }

        /// <summary>
        /// Gets information about the specified user.
        /// </summary>
        /// <param name="user">User to fetch information about.</param>
        /// <returns>Record information.</returns>
        public WHRecordInformation GetRecordInformation(UserExtendedSync user)
        {
            // user_id must have a value; reading Value on an empty one throws
            // InvalidOperationException.
            int userId = user.user_id.Value;
            WHRecordInformation info = null;
            // The first user seen for an ID decides the cached information. Later users with that
            // ID get the same information back, not rebuilt from their data.
            if (!_informationCache.TryGetValue(user.user_id.Value, out info))
            {
                info = new WHRecordInformation(user);
                _informationCache.Add(userId, info);
            }

            return info;
        }
    }
}
