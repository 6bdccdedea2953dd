/*
 * Stores previous change sets through RE7Streamable, in a stream named History unless StreamName
 * says otherwise.
 */
using System.Collections.Generic;
using BelraNor.Shell.ReviewChanges;
using System.Xml.Serialization;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.REAPI;

namespace BelraNor.Shell.ReviewChanges
{
	public sealed class History : RE7Streamable
	{
		public List<ChangeSet> PreviousChangeSets { get; set; }
	}
}
