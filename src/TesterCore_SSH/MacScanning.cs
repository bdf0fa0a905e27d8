/*
 * Connects to a host over SSH, runs system_profiler for one data type with XML output, and turns
 * each XML item into a dictionary that maps field name to text. getItemsFromXml fetches and parses
 * the output, and CleanupXMLDocument renames every element that follows a <key> to that key's
 * text. scanMac then flattens the result. Any failure becomes a one-entry result holding the Error
 * message and, when present, the raw output. ResourceBundle and GetResourceBundle read a localized
 * strings file from the remote host into a lookup table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Rebex.Net;
using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.TerminalEmulation;
using System.IO;
using System.Collections;

namespace TesterCore_SSH
{
	public class MacScanning
	{
		/// <summary>
		/// Lookup over a table parsed by GetResourceBundle. It turns blank or "empty" values into
		/// "" and hands back unknown keys re-encoded.
		/// </summary>
		private class ResourceBundle
		{
			private Hashtable innerTable;
			private Encoding sshEncoding;
			public ResourceBundle(Hashtable table, Encoding sshEncoding)
			{
				this.innerTable = table;
				try
				{
					// Looks the encoding up again by its BodyName; if that lookup throws, the
					// given encoding is kept as it is.
					this.sshEncoding = Encoding.GetEncoding(sshEncoding.BodyName);
				}
				catch
				{
					this.sshEncoding = sshEncoding;
				}
			}
			public string this[string s]
			{
				get
				{
					if (innerTable.Contains(s))
					{
						// A stored value that is null, whitespace, or "empty" in any case is
						// returned as "".
						if (String.IsNullOrWhiteSpace((string)innerTable[s]) || ((string)innerTable[s]).ToLowerInvariant() == "empty")
						{
							return "";
						}
						return (string)innerTable[s];
					}
					//couldn't find Resources data
					s = Encoding.UTF8.GetString(this.sshEncoding.GetBytes(s));
					return s;
				}
				set
				{
					innerTable[s] = value;
				}
			}
		}

		/// <summary>
		/// Always returns a list. On success it holds one dictionary per non-empty item; on any
		/// exception it holds exactly one dictionary with "Error" and, if getItemsFromXml attached
		/// it, "XML". The timeout is handed to the Ssh client unchanged, and the connection is
		/// disposed in finally on both paths.
		/// </summary>
		public static List<Dictionary<string,string>> scanMac(string hostname, string dataType, string login, string password, int timeout)
		{
			List < Dictionary < string, string >> xmlResult = new List<Dictionary<string, string>>();
			Ssh myShell = null;
			try
			{

				myShell = new Ssh();
				myShell.Timeout = timeout;
				myShell.Connect(hostname);
				myShell.Login(login, password);


				var all = getItemsFromXml(dataType, myShell);
				foreach (XmlNode items in all)
				{
					foreach (XmlNode item in items.ChildNodes)
					{
						var entryEquipment = new Dictionary<string, string>();
						foreach (XmlNode subElement in item.ChildNodes)
						{
							// Nested "items" lists and the original "key" elements are skipped,
							// because after CleanupXMLDocument the values sit in elements named
							// after their keys. When an element name repeats, the last text wins.
							if (subElement.Name == "items" || subElement.Name == "key")
								continue;
							entryEquipment[subElement.Name] = subElement.InnerText;
						}
						if (entryEquipment.Count > 0)
							xmlResult.Add(entryEquipment);

					}
				}
				return xmlResult;
			}
			catch (Exception ex)
			{
				var entryEquipment = new Dictionary<string, string>();
				entryEquipment["Error"] = ex.Message;
				if(ex.Data.Contains("xml"))
					entryEquipment["XML"] = (string)ex.Data["xml"];
				xmlResult.Add(entryEquipment);
				return xmlResult;
			}
			finally
			{
				if (myShell != null)
					myShell.Dispose();
			}
		}

		// only letters, digits, spaces, '_' and '-' may be passed to the remote shell
		private static bool IsSafeArgument(string value)
		{
			// Null or empty input passes. For example, "SPHardwareDataType" passes, while "a;b"
			// and "x/y" fail because ';' and '/' are not allowed.
			if (string.IsNullOrEmpty(value))
				return true;
			return value.All(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '_' || ch == '-');
		}

		/// <summary>
		/// Gets a system_reporter datatype result.
		/// </summary>
		private static XmlNodeList getItemsFromXml(string dataType, Ssh MyShell)
		{
			// The check runs before dataType is placed into the shell command line. A rejected
			// value throws ArgumentException, which scanMac reports as an Error entry.
			if (!IsSafeArgument(dataType))
				throw new ArgumentException("Invalid data type '" + dataType + "'");

			Shell shell = MyShell.StartShell(ShellMode.WellKnownShell);
			shell.Encoding = Encoding.UTF8;
			XmlReaderSettings settings = new XmlReaderSettings();
			// Characters that are not valid in XML do not stop the parse. DTDs are ignored, and
			// the null XmlResolver set below keeps external references from being fetched.
			settings.CheckCharacters = false;
			settings.DtdProcessing = DtdProcessing.Ignore;

			shell.SendCommand("system_profiler " + dataType + " -xml -detailLevel full");
			var xmlString = shell.ReadAll();
			//the output has leading control characters - strip everything before "<?xml"
			try
			{
				int xmlLoc = xmlString.IndexOf("<?xml", StringComparison.Ordinal);
				// For example, output with no "<?xml" at all, such as a plain error message, is
				// thrown as the message with its line breaks flattened to spaces.
				if (xmlLoc < 0)
				{
					var errorStr = xmlString.Replace('\n', ' ').Replace("\r", "");
					throw new Exception("Invalid XML for '" + dataType + ":" + errorStr);
				}

				xmlString = xmlString.Substring(xmlLoc, xmlString.Length - xmlLoc);

				XmlDocument xmldoc = new XmlDocument();
				xmldoc.XmlResolver = null;

				xmldoc.Load(XmlReader.Create(new StringReader(xmlString), settings));

				CleanupXMLDocument(xmldoc);
				// GetElementsByTagName returns every "items" element at any depth, so nested item
				// lists are visited as well as the top-level one.
				var res = xmldoc.GetElementsByTagName("items");
				return res;
			}
			catch (Exception ex)
			{
				// The raw output attached under "xml" is what scanMac copies into the result's
				// "XML" entry.
				ex.Data["xml"] = xmlString;
				throw ex;
			}
		}
		// rename the element following each key to the key's text: ie <key>Serial Number</key><string> gives <Serial_Number>
		private static void CleanupXMLDocument(XmlDocument xmldoc)
		{
			// Get a list of all the nodes in the document with this name
			XmlNodeList nodeList;
			nodeList = xmldoc.SelectNodes("//key");

			if (nodeList != null)
				foreach (XmlNode node in nodeList)
				{
					// <key>abc def </key> -> <abc_def>
					XmlNode value = node.NextSibling;
					// For example, " Serial Number " trims to "Serial Number" and becomes
					// "Serial_Number", and "_x" becomes "x". A name that is not a valid XML name,
					// such as one starting with a digit, makes CreateElement throw, and the whole
					// parse fails.
					string name = node.InnerText.Trim().Replace(' ', '_').TrimStart(new char[] { '_' });
					RenameNode(value, "", name);
				}
		}

		/// <summary>
		/// Builds a new element with the given name, moves every attribute and child into it, and
		/// swaps it into the old element's place. A non-element node is left alone and null is
		/// returned. Attributes are always taken from index 0 because each removal shifts the rest
		/// down.
		/// </summary>
		private static XmlNode RenameNode(XmlNode node, string namespaceURI, string qualifiedName)
		{
			if (node.NodeType == XmlNodeType.Element)
			{
				var oldElement = (XmlElement)node;
				var newElement = node.OwnerDocument.CreateElement(qualifiedName, namespaceURI);

				while (oldElement.HasAttributes) newElement.SetAttributeNode(oldElement.RemoveAttributeNode(oldElement.Attributes[0]));
				while (oldElement.HasChildNodes) newElement.AppendChild(oldElement.FirstChild);
				
				if (oldElement.ParentNode != null)
					oldElement.ParentNode.ReplaceChild(newElement, oldElement);

				return newElement;
			}

			return null;
		}
		// get the resources about hardware info from a mac and then give it back
		// in the language the mac is set in
		private static ResourceBundle GetResourceBundle(string datatype, ref Ssh MyShell, string language)
		{
			// Any exception, including a rejected argument or a repeated key (Hashtable.Add throws
			// on duplicates), is swallowed, and the bundle keeps the pairs read up to that point.
			Hashtable table = new Hashtable();
			try
			{
				if (!IsSafeArgument(datatype) || !IsSafeArgument(language))
					throw new ArgumentException("Invalid data type or language");

				string[] rows = MyShell.RunCommand("cat /System/Library/SystemProfiler/" + datatype + ".spreporter/Contents/Resources/" + language + ".lproj/Localizable.strings").Split(new char[] { '\n' });

				foreach (string line in rows)
				{
					if (line.Contains(" = "))
					{
						string keystring = line.Substring(0, line.IndexOf('=') - 1);
						// The value skips the three characters after '=' and drops the last two
						// characters of the line. For "\"Model\" = \"Mac\";" (16 characters, '='
						// at index 8) this is Substring(11, 16 - 5 - 8 = 3), which gives "Mac".
						string valstring = line.Substring(line.IndexOf('=') + 3, line.Length - 5 - line.IndexOf('='));
						if (keystring.IndexOf("\"") == 0)
						{
							char[] charray = keystring.ToCharArray();
							keystring = keystring.Substring(1, keystring.Length - 1);
						}
						table.Add(keystring, valstring);
					}
				}
			}
			catch (Exception ex)
			{
			}
			return new ResourceBundle(table, MyShell.Encoding);
		}
	}
}
