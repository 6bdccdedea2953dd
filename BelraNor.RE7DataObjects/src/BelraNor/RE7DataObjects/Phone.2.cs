/*
 * Presents one phone record as typed properties by reading and writing its DataObject at the field
 * numbers listed in FieldConstant. Id, Type and ImportID are cached in fields after the first read
 * that yields a value, while the other properties read the record on every access. Setters write
 * straight back into the same DataObject. ShareStatus converts between the enum and its stored
 * text labels, and Sequence converts between int and text.
 */
using System;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
	public class Phone : DataObjectBase, IPhone, IImportable
	{
		/// <summary>
		/// The values are field indexes into DataObject, not positions in the enum, so the order of
		/// declaration does not matter.
		/// </summary>
		private enum FieldConstant
		{
			Sequence = 12,
			Id = 1,
			ImportID = 14,
			Type = 2,
			Number = 3,
			ShareStatus = 4,
			CannotBeShared = 5,
			Inactive = 13,
			Indicator = 16
		}

		private string _id;
		public string Id
		{
			get
			{
				// Only a non-empty value stays cached. A negative number such as "-3" is turned
				// into "", so every later read fetches the field again.
				if (string.IsNullOrEmpty(_id))
				{
					_id = DataObject[(int) FieldConstant.Id];
					int result;
					if (int.TryParse(_id, out result) && result < 0)
					{
						_id = "";
					}
				}
				return _id;
			}
		}

		private string _type;
		public string Type
		{
			get
			{
				if (_type == null)
				{
					_type = DataObject[(int) FieldConstant.Type];
				}
				return _type;
			}
			set
			{
				// Writes only when nothing is cached or the value differs by ordinal comparison.
				// The cache then holds what SetCodeTableFieldValue returns, not the raw value.
				if (_type == null || !string.Equals(_type, value, StringComparison.Ordinal))
				{
					_type = SetCodeTableFieldValue((int) FieldConstant.Type, value, SessionContext, ECodeTableNumbers.tbnumPhoneTypes, true);
				}
			}
		}

		public string Number
		{
			get { return DataObject[(int) FieldConstant.Number]; }
			set { DataObject[(int) FieldConstant.Number] = Trim(value, 2047); }
		}

		public PhoneShareStatus ShareStatus
		{
			get
			{
				// Stored text other than the three labels, including "Do Not Share" and empty
				// text, reads as DoNotShare.
				switch (DataObject[(int) FieldConstant.ShareStatus])
				{
					case "Not Shared":
						return PhoneShareStatus.NotShared;
					case "Shared":
						return PhoneShareStatus.Shared;
					case "Cannot be Shared":
						return PhoneShareStatus.CannotBeShared;
					default:
						return PhoneShareStatus.DoNotShare;
				}
			}
			set
			{
				// When the record's CannotBeShared flag is set, any assignment is ignored without
				// notice.
				if(!CannotBeShared)
				{
					string shareStatusValue;
					switch (value)
					{
						case PhoneShareStatus.NotShared:
							shareStatusValue = "Not Shared";
							break;
						case PhoneShareStatus.Shared:
							shareStatusValue = "Shared";
							break;
						case PhoneShareStatus.CannotBeShared:
							shareStatusValue = "Cannot be Shared";
							break;
						default:
							shareStatusValue = "Do Not Share";
							break;
					}
					DataObject[(int) FieldConstant.ShareStatus] = shareStatusValue;
				}
			}
		}

		public bool CannotBeShared
		{
			get { return GetBoolFieldValue((int) FieldConstant.CannotBeShared); }
		}

		public bool Inactive
		{
			get { return GetBoolFieldValue((int)FieldConstant.Inactive); }
			set { SetBoolFieldValue((int)FieldConstant.Inactive, value); }
		}

		public int Sequence
		{
			get
			{
				var sequenceString = DataObject[(int) FieldConstant.Sequence];
				if (!string.IsNullOrEmpty(sequenceString))
				{
					// A null or empty field gives 0, but non-numeric text makes int.Parse throw.
					return int.Parse(sequenceString);
				}
				return 0;
			}
			set
			{
				DataObject[(int) FieldConstant.Sequence] = value.ToString();
			}
		}

		public bool Locked
		{
			// True only when the indicator field is exactly "Other".
			get { return DataObject[(int)FieldConstant.Indicator] == "Other"; }
		}

		private string _importID;
		public string ImportID
		{
			get
			{
				// Cached the same way as Id, but without the check for negative numbers.
				if (string.IsNullOrEmpty(_importID))
				{
					_importID = DataObject[(int)FieldConstant.ImportID];
				}
				return _importID;
			}
		}

		internal Phone(IBBDataObject phone, IBBSessionContext sessionContext)
		{
			DataObject = phone;
			SessionContext = sessionContext;
		}
	}
}
