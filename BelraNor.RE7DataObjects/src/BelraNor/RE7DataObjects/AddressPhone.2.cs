/*
 * Presents one phone record as an IPhone by reading and writing numbered fields of the wrapped
 * data object through the helpers it inherits from DataObjectBase. Id, Type and ImportID are read
 * once and cached. Number, ShareStatus and Sequence go to the data object on every access. Type is
 * checked against the phone-type code table, and a value that is missing from it is created.
 * ShareStatus converts between the enum and fixed text, and it cannot be changed while the
 * record's cannot-be-shared flag is set.
 */
using System;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
	public class AddressPhone : DataObjectBase, IPhone, IImportable
	{
		/// <summary>
		/// Cache for Id. An empty value is not treated as cached, so an empty id is read again on
		/// every access.
		/// </summary>
		private string _id;
		private string _type;
		private string _importID;

		internal AddressPhone(IBBDataObject phone, IBBSessionContext sessionContext)
		{
			DataObject = phone;
			SessionContext = sessionContext;
		}

		public string Id {
			get {
				if (string.IsNullOrEmpty(_id)) {
					// A numeric id below zero is reported as empty. For example, a stored "-3"
					// becomes "". Text that does not parse is kept as it is.
					_id = Convert.ToString(DataObject[(int)FieldConstant.Id]);
					int idInt = 0;
					if (int.TryParse(_id, out idInt)) {
						if (idInt < 0)
							_id = "";
					}
				}

				return _id;
			}
		}


		public string Type {
			get {
				if (_type == null)
					_type = Convert.ToString(DataObject[(int)FieldConstant.Type]);

				return _type;
			}

			set {
				// The write is skipped only when the cached type already matches the value with an
				// ordinal comparison. Reading Type first fills the cache, so setting the same type
				// again then writes nothing.
				if (_type == null || !string.Equals(_type, value, StringComparison.Ordinal))
					_type = SetCodeTableFieldValue((int)FieldConstant.Type, value, SessionContext, ECodeTableNumbers.tbnumPhoneTypes, true);
			}
		}
		public string Number {
			get {
				return Convert.ToString(DataObject[(int)FieldConstant.Number]);
			}

			set {
				// Surrounding whitespace is removed, and the result is cut to at most 2047
				// characters.
				DataObject[(int)FieldConstant.Number] = Trim(value, 2047);
			}
		}
		public PhoneShareStatus ShareStatus {
			get {
				switch (Convert.ToString(DataObject[(int)FieldConstant.ShareStatus])) {
					case "Not Shared":
						return PhoneShareStatus.NotShared;

					case "Shared":
						return PhoneShareStatus.Shared;

					case "Cannot be Shared":
						return PhoneShareStatus.CannotBeShared;

					// Any text other than the three known strings, including an empty field, reads
					// as DoNotShare.
					default:
						return PhoneShareStatus.DoNotShare;
				}
			}

			set {
				// While the cannot-be-shared flag is set, the assignment is ignored without an
				// error.
				if (!CannotBeShared) {
					switch(value) {
						case PhoneShareStatus.NotShared:
							DataObject[(int)FieldConstant.ShareStatus] = "Not Shared";
							break;

						case PhoneShareStatus.Shared:
							DataObject[(int)FieldConstant.ShareStatus] = "Shared";
							break;

						case PhoneShareStatus.CannotBeShared:
							DataObject[(int)FieldConstant.ShareStatus] = "Cannot be Shared";
							break;

						default:
							DataObject[(int)FieldConstant.ShareStatus] = "Do Not Share";
							break;
					}
				}
			}
		}
		public bool CannotBeShared {
			get {
				return GetBoolFieldValue((int)FieldConstant.CannotBeShared);
			}
		}
		public bool Inactive {
			get {
				return false;		// By design PHONER does not have an inactive flag.
			}

			set {
				throw new NotImplementedException();
			}
		}

		public int Sequence {
			get {
				string sequence = Convert.ToString(DataObject[(int)FieldConstant.Sequence]);
				// An empty field reads as 0. Text that is not a number makes int.Parse throw.
				if (!string.IsNullOrEmpty(sequence))
					return int.Parse(sequence);
				return 0;
			}

			set {
				DataObject[(int)FieldConstant.Sequence] = value.ToString();
			}
		}

		public string ImportID {
			get {
				if (string.IsNullOrEmpty(_importID))
					_importID = Convert.ToString(DataObject[(int)FieldConstant.ImportID]);

				return _importID;
			}
		}

		public bool Locked {
			get {
				return false;		// PHONER object does not have locked flag.
			}
		}

		/// <summary>
		/// Indexes of the fields in the wrapped data object.
		/// </summary>
		private enum FieldConstant
		{
			Sequence = 3,
			Id = 4,
			ImportID = 5,
			Type = 6,
			Number = 7,
			ShareStatus = 8,
			CannotBeShared = 9,
		};
	}

}
