/*
 * XML-serializable change records. A ChangeSet holds a list of Update entries, and each entry
 * names what changed along with its old and new values, written as the What, From and To
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml;


namespace BelraNor.Shell.ReviewChanges
{
    [Serializable()]
    public class Update : RecordChange
    {
        [XmlAttribute("What")]
        public string WhatChanged
        {
            get;set;
        }

        [XmlAttribute("From")]
        public string ChangedFrom
        {
            get;set;
        }


        /// <summary>
        /// Under the XmlSerializer Specified convention, From is left out of the XML when it is
        /// null or empty. ChangedToSpecified does the same for To.
        /// </summary>
        public bool ChangedFromSpecified
        {
            get
            {
                return !string.IsNullOrEmpty(ChangedFrom);
            }
        }


        [XmlAttribute("To")]
        public string ChangedTo
        {
            get;set;
        }

        public bool ChangedToSpecified
        {
            get
            {
                return !string.IsNullOrEmpty(this.ChangedTo);
            }
        }                
    }




    [Serializable()]
    public class ChangeSet : RE7Streamable
    {
        public List<Update> Changes
        {
            get;
            set;
        }
    }

}
