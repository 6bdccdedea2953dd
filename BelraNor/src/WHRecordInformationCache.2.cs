/*
 * Memoises WHRecordInformation per user id. It is built from the first user seen with that id, and
 * later users with the same id get the cached object back.
 */
using clBLL.nSync;
using clBLL.nUserManagement;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Web;
using System.Xml.Serialization;

namespace BelraNor
{
	internal class WHRecordInformationCache
	{
		Dictionary<int, WHRecordInformation> _informationCache = new Dictionary<int, WHRecordInformation>();

		public WHRecordInformation GetRecordInformation(UserExtendedSync user)
		{
			// user_id must have a value; reading Value when it has none throws
			// InvalidOperationException.
			int key = user.user_id.Value;
			WHRecordInformation information = null;

			if (!_informationCache.TryGetValue(user.user_id.Value, out information))
			{
				information = new WHRecordInformation(user);
				_informationCache.Add(key, information);
			}

			return information;
		}
	}
}
