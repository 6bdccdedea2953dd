/*
 * Base for objects kept as XML in the host's database text streams, named by a fixed prefix plus a
 * stream name that defaults to the type name. Load opens the stream through a private COM wrapper,
 * reads all of its text and deserializes it. It returns a fresh default instance when there is no
 * session or when the stream doesn't exist. If deserialization fails with
 * InvalidOperationException, Load logs a warning and falls back to the concrete type's (session,
 * xml) constructor. Save writes the serialized XML inside a host transaction, under a lock shared
 * by all subclasses.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using ADODB;
using System.Runtime.InteropServices;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.REAPI;

namespace BelraNor
{
	public abstract class RE7Streamable
	{
		private const String StreamNameBase = @"\Eltelix\System\TorbeRaPlugin\";
		/// <summary>
		/// Static, so saves of every subclass are serialized against one another; Load does not
		/// take this lock.
		/// </summary>
		private static object _lock = new object();

		#region Constructors

		public RE7Streamable()
		{
		}

		/// <summary>
		/// Target of the reflection fallback in LoadFromXml; a derived type must declare a matching
		/// (IBBSessionContext, String) constructor, or CreateInstance throws.
		/// </summary>
		public RE7Streamable(IBBSessionContext sc, String xml)
		{
		}

		#endregion

		/// <summary>
		/// Kept out of the serialized XML; Load sets it after deserialization instead.
		/// </summary>
		[XmlIgnore]
		public String StreamName { get; set; }

		public static T Load<T>(IBBSessionContext sc) where T : RE7Streamable, new()
		{
			return Load<T>(sc, typeof(T).Name);
		}

		public static T Load<T>(IBBSessionContext sc, String streamName) where T : RE7Streamable, new()
		{
			if (sc == null)
			{
				var result = new T();
				result.StreamName = streamName;
				return result;
			}
			else
			{
				using (var cdbStream = new RE7CDBTextStream())
				{
					try
					{
						// With createStream false, a missing stream raises ArgumentException,
						// which the catch below turns into a default instance.
						cdbStream.Load(sc, StreamNameBase + streamName, false);
					}
					catch (ArgumentException)
					{
						// The later Dispose from the using block is a no-op, because the disposed
						// flag is already set.
						cdbStream.Dispose();
						var result = new T();
						result.StreamName = streamName;
						return result;
					}
					var xml = cdbStream.ReadAll();
					var rs = LoadFromXml<T>(sc, xml);
					rs.StreamName = streamName;
					return rs;
				}
			}
		}

		public static T LoadFromXml<T>(IBBSessionContext sc, String xml) where T : RE7Streamable, new()
		{
			try
			{
				return FromXml<T>(xml);
			}
			catch (InvalidOperationException ex)
			{
				CommonLog.LogEvent("Error loading plugin settings.", ex, System.Diagnostics.EventLogEntryType.Warning);
				// The XML passed here is the same text that just failed to deserialize.
				return Activator.CreateInstance(typeof(T), sc, xml) as T;
			}
		}

		private class RE7CDBTextStream : IDisposable
		{
			private CDBTextStreams textStreams;
			private CDBTextStream textStream;
			private bool disposed;


			public void Load(IBBSessionContext sc, String streamName, bool createStream = false)
			{
				// Creates the host's text-stream COM object. Every object created
				// here is released in Dispose.
				textStreams = new CDBTextStreams();
				textStreams.Init(sc);

				// Save passes true, so it opens the name whether or not Exists reports it.
				if (textStreams.Exists(streamName) || createStream)
				{
					textStream = textStreams.OpenStream(streamName);
				}
				else
				{
					throw new ArgumentException(String.Format("A text stream with the name '{0}' does not exist.", streamName));
				}
			}

			public void Clear()
			{
				this.textStream.Clear();
			}

			public void WriteText(String text)
			{
				this.textStream.WriteText(text);
			}

			public String ReadAll()
			{
				ADODB.Stream stream = null;
				var result = new StringBuilder();
				try
				{
					dynamic adoStream = this.textStream.ReadAllToStream();
					stream = adoStream; // no (re)cast because we get .Position==0 then
					stream.Position = 0;
					var theText = String.Empty;
					var firstCheck = false;
					// The first pass appends the empty initial text, and each later pass appends
					// the previous chunk; the loop ends on the first empty read of up to 0x20000
					// characters.
					while (!firstCheck || !String.IsNullOrEmpty(theText))
					{
						firstCheck = true;
						result.Append(theText);
						theText = stream.ReadText(0x20000);
					}
				}
				// IMPORTANT!!! Release BBTextStreams COM object even if there is an exception because if we don't, we have to kill the process to be able to Set BBMagicSync! EVEN though it may be fixed with current BBISysTextStream coupled with the setup of eltelixsystem.com extracted functionality.
				finally
				{
					// Releases only the ADO stream; the text-stream objects are released in
					// Dispose.
					if (stream != null)
					{
						stream.Close();
						RE7DataObjects.ComObject.Release(stream);
					}
				}
				return result.ToString();
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this); // Need SuppressFinalize if the finalizer exists
			}

			/// <summary>
			/// The disposing flag is not consulted, so the finalizer and Dispose both release the
			/// stream before its owning collection.
			/// </summary>
			protected virtual void Dispose(bool disposing)
			{
				if (disposed)
				{
					return;
				}

				// Free unmanaged resources
				if (textStream != null)
				{
					this.textStream.CloseDown();
					RE7DataObjects.ComObject.Release(this.textStream);
					this.textStream = null;
				}
				if (textStreams != null)
				{
					this.textStreams.CloseDown();
					RE7DataObjects.ComObject.Release(this.textStreams);
					this.textStreams = null;
				}
				disposed = true;
			}

			~RE7CDBTextStream()
			{
				Dispose(false);
			}
		}

		public virtual void Save(IBBSessionContext sc)
		{
			lock (_lock)
			{
				// With no session, the save does nothing.
				if (sc != null)
				{
					using (var cdbStream = new RE7CDBTextStream())
					{
						var streamName = (String.IsNullOrEmpty(this.StreamName) ? this.GetType().Name : this.StreamName);
						cdbStream.Load(sc, StreamNameBase + streamName, true);
						// The transaction starts after the stream is open, so the clear and the
						// write are committed together.
						sc.Transactor.BeginTrans(null);
						cdbStream.Clear();
						cdbStream.WriteText(this.ToXml());
						sc.Transactor.Commit();
					}
				}
			}
		}

		/// <summary>
		/// Character checking is off so that characters the writer entitized can be read back; null
		/// or empty XML yields a new default instance.
		/// </summary>
		internal static T FromXml<T>(String xml) where T : RE7Streamable, new()
		{
			var xmlReaderSettings = new XmlReaderSettings();
			xmlReaderSettings.CheckCharacters = false;
			var xmlSerializer = new XmlSerializer(typeof(T));
			if (String.IsNullOrEmpty(xml))
			{
				return new T();
			}
			else
			{
				using (var stringReader = new StringReader(xml))
				using (var xmlReader = XmlReader.Create(stringReader, xmlReaderSettings))
				{
					return (T)xmlSerializer.Deserialize(xmlReader);
				}
			}
		}

		internal String ToXml()
		{
			using (var stringWriter = new StringWriter())
			{
				var xmlWriterSettings = new XmlWriterSettings();
				// Indenting with empty indent and newline strings keeps the output on one line.
				xmlWriterSettings.Indent = true;
				xmlWriterSettings.IndentChars = String.Empty;
				xmlWriterSettings.OmitXmlDeclaration = true;
				xmlWriterSettings.NewLineChars = String.Empty;
				xmlWriterSettings.NewLineHandling = NewLineHandling.Entitize; // So that way \r's get converted to the proper XML for persistance
				xmlWriterSettings.CheckCharacters = false;
				using (var writer = XmlWriter.Create(stringWriter, xmlWriterSettings))
				{
					var ns = new XmlSerializerNamespaces();
					// An empty prefix mapped to an empty namespace stops the serializer from
					// adding its default xmlns attributes.
					ns.Add(string.Empty, string.Empty); // remove namespaces
					var xmlSerializer = new XmlSerializer(this.GetType());
					xmlSerializer.Serialize(writer, this, ns);
					return stringWriter.ToString();
				}
			}
		}
	}
}
