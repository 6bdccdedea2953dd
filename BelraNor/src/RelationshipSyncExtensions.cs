/*
 * Adds two helpers to RelationshipSync: one finds the other user in a two-user relationship, the
 * other tells whether the relationship is a spouse-type link.
 */
using System;
using clBLL.nSync;
using static clEnum.cEnum;

namespace BelraNor
{
	public static class RelationshipSyncExtensions
	{
		public static int GetRelationId(this RelationshipSync relationship)
		{
			if (relationship == null || relationship.user_id1 == null || relationship.user_id2 == null)
				throw new ArgumentNullException("relationship");

			// Returns user_id2 when the record's own UserId equals user_id1, and user_id1
			// otherwise.
			return relationship.UserId == relationship.user_id1 ? (int)relationship.user_id2 : (int)relationship.user_id1;
		}

		public static bool IsSpouse(this RelationshipSync relationship)
		{
			return relationship.rel_id == (byte) eUserRelationship.Spouse
				   || relationship.rel_id == (byte) eUserRelationship.SecondarySpouse
				   || relationship.rel_id == (byte) eUserRelationship.Partner;
		}
	}
}
