/*
 * Holds address values for display. It can report whether all of its address text is empty and can
 * clear that text.
 */
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
	public class ViewAddress : IViewAddress
	{
		public string Type { get; set; }
		public string Block { get; set; }
		public string City { get; set; }
		public string State { get; set; }
		public string Zipcode { get; set; }
		public string Country { get; set; }
		public string Region { get; set; }
		public bool IsPrimary { get; set; }
		public bool IsBusiness { get; set; }
		public bool IsBlank {
			get {
				// Type, Country and the two flags are not checked, so an address with only a type
				// or country still counts as blank.
				return string.IsNullOrEmpty(Block) && string.IsNullOrEmpty(City) && string.IsNullOrEmpty(State) && string.IsNullOrEmpty(Zipcode) && string.IsNullOrEmpty(Region);
			}
		}

		public void Clear() {
			// Clears the same five fields that IsBlank checks. Type, Country and the flags are
			// left unchanged.
			Block = null;
			City = null;
			State = null;
			Zipcode = null;
			Region = null;
		}
	}
}
