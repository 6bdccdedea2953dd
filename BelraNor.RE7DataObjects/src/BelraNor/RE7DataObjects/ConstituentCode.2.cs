/*
 * Presents a constituent code record through numbered fields of the wrapped data object. Code
 * values are checked against the constituencies code table, and missing entries are created. The
 * dates use the date helpers from DataObjectBase.
 */
using System;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
	public class ConstituentCode : DataObjectBase, IConstituentCode
	{
		private string _id;

		internal ConstituentCode(IBBDataObject constituentCode, IBBSessionContext sessionContext) {
			DataObject = constituentCode;
			SessionContext = sessionContext;
		}

		public string Id {
			get {
				// A numeric id below zero is reported as empty. An empty result is read again on
				// later calls.
				if (string.IsNullOrEmpty(_id)) {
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

		public string Code {
			get {
				return Convert.ToString(DataObject[(int)FieldConstant.Code]);
			}

			set {
				// The display value from the code table is stored, so the getter may return text
				// that differs from the value that was assigned.
				SetCodeTableFieldValue((int)FieldConstant.Code, value, SessionContext, ECodeTableNumbers.tbnumConstituencies, true);
			}
		}

		public Nullable<DateTime> DateFrom {
			get {
				return GetDateTimeFieldValue((int)FieldConstant.DateFrom);
			}

			set {
				SetDateTimeFieldValue((int)FieldConstant.DateFrom, value);
			}
		}

		public Nullable<DateTime> DateTo {
			get {
				return GetDateTimeFieldValue((int)FieldConstant.DateTo);
			}

			set {
				SetDateTimeFieldValue((int)FieldConstant.DateTo, value);
			}
		}

		/// <summary>
		/// Indexes of the fields in the wrapped data object.
		/// </summary>
		private enum FieldConstant
		{
			Code = 1,
			DateFrom = 3,
			DateTo = 4,
			Id = 5,
			ImportId = 6,
			Sequence = 7,
		};
	}

}
