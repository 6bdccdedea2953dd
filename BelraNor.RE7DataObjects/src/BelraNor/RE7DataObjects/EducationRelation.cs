/*
 * Holds one education record for a constituent and saves it through EducationRelationInternal. The
 * School, Status, Degree, Major and Minor setters store the result of
 * CodeTableServer.GetCodeTableDisplayValue for their table, and the ClassOf setter parses and
 * formats its input, so SessionContext should be set before those setters run. Save loads the
 * stored record by numeric Id or starts a new one for the constituent, then compares it with
 * AreEqual. Only when they differ does it copy the fields in, save, and copy the result back into
 * the caller's object.
 */
using System;
using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.BBInterfaces.Constituents;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
	public class EducationRelation : IEducationRelation, IImportable
    {
        /// <summary>
        /// Each backing field holds what the setter's lookup or formatting returned, so a getter
        /// can return something other than the value last assigned.
        /// </summary>
        private string _school;
        private string _status;
        private string _degree;
        private string _classOf;
        private string _major;
        private string _minor;

        /// <summary>
        /// Leaves SessionContext null, so later setters pass a null context to the lookup and
        /// ClassOf stores a plain number.
        /// </summary>
        public EducationRelation()
        {
        }

        public EducationRelation(IBBSessionContext sessionContext)
        {
            this.SessionContext = sessionContext;
        }

        /// <summary>
        /// SessionContext is assigned before CopyFrom because CopyFrom runs every lookup setter; Id
        /// is set here because CopyFrom does not copy it.
        /// </summary>
        internal EducationRelation(IEducationRelation relation, IBBSessionContext sessionContext)
        {
            this.SessionContext = sessionContext;
            this.Id = relation.Id;
            this.CopyFrom(relation);
        }

        internal IBBSessionContext SessionContext { get; set; }

        #region IEducationRelation Members

        public string Id { get; internal set; }

        /// <summary>
        /// Both accessors throw, so any read or write of ConstitID through this type fails; the
        /// constituent id reaches storage only as the constitID argument of Save.
        /// </summary>
        public int ConstitID
        {
            get { throw new NotSupportedException(); }
            set
            { throw new NotSupportedException(); }
        }

        public bool PrimaryAlumniInfo { get; set; }

        public string School
        {
            get { return this._school; }
            set { this._school = CodeTableServer.GetCodeTableDisplayValue(this.SessionContext, ECodeTableNumbers.tbnumSchools, value); }
        }

        public string Status
        {
            get
            {
                return this._status;
            }
            set 
            { 
                this._status = CodeTableServer.GetCodeTableDisplayValue(this.SessionContext, ECodeTableNumbers.tbnumEducationStatus, value);
            }
        }

        public string Degree
        {
            get { return this._degree; }
            set { this._degree = CodeTableServer.GetCodeTableDisplayValue(this.SessionContext, ECodeTableNumbers.tbnumDegrees, value); }
        }

        public string ClassOf
        {
            get { return this._classOf; }
            set 
            {
                int val;
                // TrimStart removes every leading apostrophe, so "'2005" parses as 2005 and
                // becomes BusinessRules.FormatClassOf(context, 2005), or "2005" when there is no
                // context; null, empty or non-numeric text such as "abc" stores an empty string.
                if (!string.IsNullOrEmpty(value) && Int32.TryParse(value.TrimStart('\''), out val))
                {
                    if (this.SessionContext != null)
                        this._classOf = BusinessRules.FormatClassOf(this.SessionContext, val);
                    else
                        this._classOf = val.ToString();
                }
                else
                    this._classOf = string.Empty;
            }
        }

        public string DateEntered { get; set; }

        public string DateGraduated { get; set; }

        public string DateLeft { get; set; }

        public int IntegrationID { get; set; }

        public int Sequence { get; set; }

        public string ImportID { get; set; }

        public bool IsStudentInformationRecord { get; set; }

        public string Major
        {
            get { return this._major; }
            set { this._major = CodeTableServer.GetCodeTableDisplayValue(this.SessionContext, ECodeTableNumbers.tbnumMajorMinor, value); }
        }

        public string Minor
        {
            get { return this._minor; }
            set { this._minor = CodeTableServer.GetCodeTableDisplayValue(this.SessionContext, ECodeTableNumbers.tbnumMajorMinor, value); }
        }

        #endregion

        /// <summary>
        /// Two nulls count as unequal, and IntegrationID, ImportID and IsStudentInformationRecord
        /// are not compared, so a change to only those fields does not make Save write.
        /// </summary>
        public static bool AreEqual(IEducationRelation a, IEducationRelation b)
        {
            return
                a != null &&
                b != null &&
                string.Equals(a.Id, b.Id, StringComparison.Ordinal) &&
                a.School == b.School &&
                a.PrimaryAlumniInfo == b.PrimaryAlumniInfo &&
                string.Equals(a.Status, b.Status, StringComparison.Ordinal) &&
                string.Equals(a.Degree, b.Degree, StringComparison.Ordinal) &&
                string.Equals(a.ClassOf, b.ClassOf, StringComparison.Ordinal) &&
                a.DateEntered == b.DateEntered &&
                a.DateGraduated == b.DateGraduated &&
                a.DateLeft == b.DateLeft &&
                a.Major == b.Major &&
                a.Minor == b.Minor &&
                a.Sequence == b.Sequence;
        }

        /// <summary>
        /// Copies every compared field except Id, plus IntegrationID and ImportID, but not
        /// IsStudentInformationRecord; string values go through this object's setters again and are
        /// looked up with this object's SessionContext.
        /// </summary>
        public void CopyFrom(IEducationRelation relation)
        {
            this.School = relation.School;
            this.PrimaryAlumniInfo = relation.PrimaryAlumniInfo;
            this.Status = relation.Status;
            this.Degree = relation.Degree;
            this.ClassOf = relation.ClassOf;
            this.DateEntered = relation.DateEntered;
            this.DateGraduated = relation.DateGraduated;
            this.DateLeft = relation.DateLeft;
            this.Major = relation.Major;
            this.Minor = relation.Minor;
            this.IntegrationID = relation.IntegrationID;
            this.ImportID = relation.ImportID;
            this.Sequence = relation.Sequence;
        }

        #region Save

        /// <summary>
        /// Saves each item in list order through the single-item overload; the first exception
        /// stops the loop, and earlier items stay saved.
        /// </summary>
        public static void Save(List<IEducationRelation> educationRelations, IBBSessionContext sessionContext, int constitID)
        {
            foreach (IEducationRelation assoc in educationRelations)
            {
                Save(assoc, sessionContext, constitID);
            }
        }

        public static void Save(IEducationRelation educationRelation, IBBSessionContext sessionContext, int constitID)
        {
            EducationRelationInternal existingInternal = null;
            try
            {
                int assocId;
                // An Id that parses, such as "42", loads record 42; a null, empty or non-numeric
                // Id starts a new record tied to constitID.
                if (Int32.TryParse(educationRelation.Id, out assocId))
                {
                    existingInternal = new EducationRelationInternal(assocId, sessionContext);
                }
                else
                {
                    existingInternal = new EducationRelationInternal(sessionContext);
                    existingInternal.ConstitID = constitID;
                }

                if (!EducationRelation.AreEqual(existingInternal, educationRelation))
                {
                    existingInternal.CopyFrom(educationRelation);
                    existingInternal.Save();
                    // Copying back puts the stored values into the caller's object; Id is written
                    // back only when the caller passed the concrete EducationRelation, because its
                    // setter is internal.
                    educationRelation.CopyFrom(existingInternal);
                    var savedRelation = educationRelation as EducationRelation;
                    if (savedRelation != null)
                        savedRelation.Id = existingInternal.Id;
                }
            }
            finally
            {
                // Dispose runs whether or not loading, comparing or saving threw.
                if (existingInternal != null)
                    existingInternal.Dispose();
            }
        }
        #endregion
    }
}
