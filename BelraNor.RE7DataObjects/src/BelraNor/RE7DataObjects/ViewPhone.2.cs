/*
 * Holds a phone's type, number and inactive flag for display, with no other logic.
 */
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
	public class ViewPhone : IViewPhone
	{
		#region IPhone Members
		public string Type { get; set; }
		public string Number { get; set; }
		public bool Inactive { get; set; }
		#endregion
	}
}
