/*
 * Stores change-set summaries through RE7Streamable; each one is serialized as a ChangeSet
 * element, with no wrapping list element.
 */
using System.Collections.Generic;
using BelraNor.Shell.ReviewChanges;
using System.Xml;
using System.Xml.Serialization;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.REAPI;

namespace BelraNor.Shell.ReviewChanges
{
	public sealed class ChangeSetIndex : RE7Streamable
	{
		[XmlElement(ElementName = "ChangeSet")]
		public List<ChangeSetSummary> ChangeSets { get; set; }
	}
}
