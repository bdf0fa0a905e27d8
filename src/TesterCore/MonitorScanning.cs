/*
 * Collects monitor details from a remote Windows host through three sources in a fixed order: a
 * WMI query of display devices, EDID blobs read from the registry through the StdRegProv provider,
 * and the WmiMonitorID class. The result is a list of string blocks, each block a list of lines
 * shaped like "\tName: value". Results from the registry and WmiMonitorID are merged into earlier
 * ones by searching existing blocks for a matching device id and inserting the new block right
 * after the match. When nothing matches, a new "Monitor N:" block is started. Each source has its
 * own try/catch, so a failure adds an error line and the next source still runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Net;
using TesterCore;

namespace TesterCore
{
    public class MonitorScanning
    {
        /// <summary>
        /// Plain holder for three string properties, with no defaults set.
        /// </summary>
        public class DesktopMonitor
        {
            public string PNPDEviceID { get; set; }
            public string MonitorManufacturer { get; set; }
            public string Model { get; set; }
        }

        public class Monitor
        {
            /// <summary>
            /// Starts every text field at a placeholder, "Undefined" or empty, and the date at the
            /// default DateTime value, so unfilled fields still print something.
            /// </summary>
            public Monitor()
            {
                Environment = "";
                Model = "Undefined";
                SerialNumber = "Undefined";
                SerialHex = "Undefined";
                VesaManufacturer = "Undefined";
                ManufactureDate = new DateTime();
                DeviceId = "Undefined";
                PNPDEviceID = "";
                KeyManufacturer = "";
            }

            public string Environment { get; set; }
            public string Model { get; set; }
            public string PNPDEviceID { get; set; }
            public string SerialNumber { get; set; }
            public string SerialHex { get; set; }
            public string VesaManufacturer { get; set; }
            public string KeyManufacturer { get; set; }
            public DateTime ManufactureDate { get; set; }
            public string DeviceId { get; set; }
        }

        /// <summary>
        /// Static state shared between ScanMonitors and GetBinaryValue. ScanMonitors must assign
        /// both before GetBinaryValue is called, and each new scan overwrites them.
        /// </summary>
        public static ManagementBaseObject MboParamsBIN;
        public static ManagementClass Objregistry;

        /// <summary>
        /// hostname builds the cimv2 scope used for the first query and for the registry, while ip
        /// builds the root\wmi scope used for WmiMonitorID. IsWin2000 only chooses which class the
        /// first query reads.
        /// </summary>
        public static List<List<string>> ScanMonitors(IPAddress ip, string hostname, bool IsWin2000)
        {
            // Added to a found block index so that merged data lands right after its match. A
            // match at index 0 gives 1, so monitorIndex 0 can only mean that no match was found.
            int r = 1;
            // Shared by all three sources, so new blocks keep one running numbering: two WMI
            // monitors and one unmatched registry key give Monitor 1, 2 and 3.
            int numberOfMonitor = 0;
            List<List<string>> parsedResult = new List<List<string>>();
            ManagementObjectSearcher searcher = null;
            string queryStr;
            if (IsWin2000)
            {
                queryStr = "select PNPDEviceID,name,monitormanufacturer from win32_desktopmonitor";
            }
            else
            {
                // In the C# string, the four backslashes become two, which WQL LIKE reads as one
                // literal backslash, so the pattern matches ids starting with DISPLAY\.
                queryStr = "select *  from Win32_PnPEntity where PNPdeviceid like 'DISPLAY\\\\%'";
            }
            try
            {
                using (searcher = new ManagementObjectSearcher(queryStr))
                {
                    try
                    {

                        // Read WMI
                        searcher.Options.ReturnImmediately = true;
                        // A forward-only result set can be enumerated only once. The 15-minute
                        // timeout bounds the wait on a slow remote host.
                        searcher.Options.Rewindable = false;
                        searcher.Options.Timeout = new TimeSpan(0, 15, 0);
                        searcher.Scope = new ManagementScope(@"\\" + hostname + @"\root\cimv2");

                        foreach (ManagementObject queryObj in searcher.Get())
                        {
                            // Objects without a PNPDEviceID are skipped and get no number.
                            if (queryObj != null && String.IsNullOrEmpty((string)queryObj["PNPDEviceID"]) == false)
                            {
                                numberOfMonitor += 1;
                                List<string> monitorInfoList = new List<string>();
                                monitorInfoList.Add("Monitor " + numberOfMonitor + ":");
                                foreach (PropertyData p in queryObj.Properties)
                                {
                                    // An array value is cast to string[] and joined with commas.
                                    // An array of another element type makes the cast throw, which
                                    // ends this source with the error line below.
                                    if (queryObj[p.Name] is Array)
                                    {
                                        monitorInfoList.Add("\t" + p.Name + ": " + string.Join(",", (string[])p.Value));
                                    }
                                    else
                                    {
                                        monitorInfoList.Add("\t" + p.Name + ": " + p.Value);
                                    }
                                }


                                parsedResult.Add(monitorInfoList);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        parsedResult.Add(new List<string> { "Wmi cannot be scanned! Error: " + ex.Message });
                    }
                }
                // Read register
                try
                {
                    // Gathers full registry paths of display instance keys that have a Device
                    // Parameters subkey, since the EDID value is read from there.
                    List<string> registerKeyList = new List<string>();

                    // Read WMI
                    searcher.Options.ReturnImmediately = true;
                    searcher.Options.Rewindable = false;
                    searcher.Options.Timeout = new TimeSpan(0, 15, 0);
                    // Builds a cimv2 scope on the same host again, which the registry class below
                    // uses.
                    searcher.Scope = new ManagementScope(@"\\" + hostname + @"\root\cimv2");


                    // Stored in the static field so that GetBinaryValue can invoke methods on the
                    // same provider connection.
                    Objregistry = new ManagementClass(searcher.Scope, new ManagementPath("StdRegProv"), null);
                    ManagementBaseObject MboEnumParams = Objregistry.GetMethodParameters("EnumKey");
                    // Same value as Regconvertor.RegHive.HKEY_LOCAL_MACHINE.
                    MboEnumParams["hDefKey"] = 0x80000002;
                    MboEnumParams["sSubKeyName"] = @"SYSTEM\CurrentControlSet\Enum\DISPLAY\";
                    // The "as" cast yields null when sNames holds no array, and the foreach then
                    // throws. The catch further down turns that into a single "Register cannot be
                    // scanned" line.
                    string[] keys = Objregistry.InvokeMethod("EnumKey", MboEnumParams, null)["sNames"] as string[];
                    string fullPath = "";
                    foreach (string key1 in keys)
                    {
                        MboEnumParams["hDefKey"] = 0x80000002;
                        MboEnumParams["sSubKeyName"] = @"SYSTEM\CurrentControlSet\Enum\DISPLAY\" + key1;
                        foreach (string key2 in Objregistry.InvokeMethod("EnumKey", MboEnumParams, null)["sNames"] as string[])
                        {
                            MboEnumParams = Objregistry.GetMethodParameters("GetBinaryValue");
                            // Forms paths of the shape
                            // SYSTEM\CurrentControlSet\Enum\DISPLAY\key1\key2, two levels below
                            // DISPLAY.
                            fullPath = @"SYSTEM\CurrentControlSet\Enum\DISPLAY\" + key1 + @"\" + key2;
                            MboEnumParams["sSubKeyName"] = fullPath;
                            string[] key3list = Objregistry.InvokeMethod("EnumKey", MboEnumParams, null)["sNames"] as string[];
                            if (key3list.Contains("Device Parameters"))
                            {
                                registerKeyList.Add(fullPath);
                            }
                        }
                    }

                    // From here on, registry calls through Objregistry use a two-minute timeout.
                    Objregistry.Options.Timeout = new TimeSpan(0, 2, 0);

                    // Built once and refilled by GetBinaryValue on each call.
                    MboParamsBIN = Objregistry.GetMethodParameters("GetBinaryValue");

                    foreach (var key in registerKeyList)
                    {
                        byte[] edid = GetBinaryValue(Regconvertor.RegHive.HKEY_LOCAL_MACHINE, key + @"\Device Parameters\", "EDID");
                        byte[][] descriptorBlocks = new byte[4][];
                        // Removing the prefix leaves DISPLAY\key1\key2. The same text appears in
                        // the PNPDeviceID lines from the first query, which makes matching
                        // possible.
                        string pnpDeviceID = key.Replace(@"SYSTEM\CurrentControlSet\Enum\", "");
                        // A null result or the literal text "EDID Not Available" sends the key to
                        // the error branch further down.
                        if (edid != null && Encoding.ASCII.GetString(edid) != "EDID Not Available")
                        {
                            // The four 18-byte EDID descriptor blocks start at offsets 54, 72, 90
                            // and 108. slice needs at least 126 bytes, and a shorter blob throws
                            // and ends the whole registry section.
                            descriptorBlocks[0] = slice(edid, 54, 18);
                            descriptorBlocks[1] = slice(edid, 72, 18);
                            descriptorBlocks[2] = slice(edid, 90, 18);
                            descriptorBlocks[3] = slice(edid, 108, 18);

                            string serialHex = null;
                            // The four serial bytes at offsets 12 to 15 are printed in reverse
                            // order. For example, bytes 01 02 03 04 give "04030201".
                            serialHex = edid[15].ToString("X2")
                                + edid[14].ToString("X2")
                                + edid[13].ToString("X2")
                                + edid[12].ToString("X2");

                            int arc_width = 0;
                            int arc_height = 0;
                            // A byte's decimal text always parses, so these calls always succeed.
                            // The values are the EDID width and height in centimetres.
                            int.TryParse(edid[21].ToString(), out arc_width);
                            int.TryParse(edid[22].ToString(), out arc_height);

                            // Uses the diagonal in inches. Width 30 and height 40 give sqrt(2500)
                            // = 50, and 50 / 2.54 gives "19.7\"".
                            double ss = Math.Sqrt(Math.Pow(arc_width, 2) + Math.Pow(arc_height, 2)) / 2.54f;
                            string screen_size = ss.ToString("0.0") + "\"";
                            byte[] productNameSig = { 0x00, 0x00, 0x00, 0xFC }; // followed by 00
                            byte[] serialNumberSig = { 0x00, 0x00, 0x00, 0xFF }; // followed by 00 (varied termination string)
                            byte[] unspecifiedStringSig = { 0x00, 0x00, 0x00, 0xFE }; // followed by 00 (varied termination string)
                            string productName = null;
                            string serialNumber2 = null;
                            string unspecifiedString = null;
                            foreach (var dblock in descriptorBlocks)
                            {
                                byte[] signatureBlock = slice(dblock, 0, 4);
                                // Bytes 4 to 17 of each block give 14 ASCII characters of
                                // descriptor text.
                                string ASCIIDescriptor = Encoding.ASCII.GetString(slice(dblock, 4, dblock.Length - 4));
                                // When several blocks carry the same signature, the last one wins.
                                if ((signatureBlock.SequenceEqual(productNameSig)))
                                {
                                    productName = ASCIIDescriptor;
                                }
                                if ((signatureBlock.SequenceEqual(serialNumberSig)))
                                {
                                    serialNumber2 = ASCIIDescriptor;
                                }
                                if (signatureBlock.SequenceEqual(unspecifiedStringSig))
                                {
                                    unspecifiedString = ASCIIDescriptor;
                                }
                            }

                            // Uses the unspecified-text descriptor as the product name only when
                            // no product-name descriptor was found.
                            if (productName == null)
                            {
                                productName = unspecifiedString;
                            }

                            if (productName != null)
                            {
                                // Cuts the text at the first newline, then trims NUL characters
                                // and whitespace. For example, "Name\n  " becomes "Name", and text
                                // that ends up empty becomes null.
                                int nonprintable = productName.IndexOf('\n');
                                if (nonprintable >= 0)
                                {
                                    productName = productName.Substring(0, nonprintable);
                                }
                                productName = productName.Trim(new char[1]); // Remove null characters
                                productName = productName.Trim();
                                if (productName.Length == 0)
                                {
                                    productName = null;
                                }
                            }

                            // Cleaned the same way as the product name, but an empty result stays
                            // "" rather than null.
                            if (serialNumber2 != null)
                            {
                                int nonprintable = serialNumber2.IndexOf('\n');
                                if (nonprintable >= 0)
                                {
                                    serialNumber2 = serialNumber2.Substring(0, nonprintable);
                                }
                                serialNumber2 = serialNumber2.Trim(new char[1]);// remove null characters
                                serialNumber2 = serialNumber2.Trim();
                            }


                            // Week values of 52 and above become 52. The year is stored as an
                            // offset from 1990, so a value of 30 gives 2020.
                            int manufactureWeek = edid[16] < 52 ? edid[16] : 52;
                            int manufactureYear = edid[17] + 1990;
                            byte TwoBytes = edid[8];
                            byte FiveBitsLetter = edid[9];
                            //extract three letter
                            var firstLetter = (char)((TwoBytes & 0xFC) >> 2); // 6 bits from byte 8
                            var secondLetter = (char)((((TwoBytes & 0x03) << 3) + ((FiveBitsLetter & 0xE0) >> 5))); // 2 last bits from b8 and 3 first bits from b9
                            var thirdLetter = (char)((FiveBitsLetter & 0x1F)); // 5 last bits from b9
                            var letter1 = (char)(firstLetter + 65 - 1); // convert to letter (1 = 'A')
                            var letter2 = (char)(secondLetter + 65 - 1);
                            var letter3 = (char)(thirdLetter + 65 - 1);
                            // Example: byte 8 = 0x04 and byte 9 = 0x21 give the codes 1, 1 and 1,
                            // which produce "AAA".
                            string KeyManufacturerName = letter1.ToString() + letter2.ToString() + letter3.ToString();
                            // Reads a little-endian 16-bit value: byte 10 = 0x34 and byte 11 =
                            // 0x12 give 0x1234, printed as "1234".
                            int deviceCodeInt = (edid[11] << 8) + edid[10];
                            string deviceCode = deviceCodeInt.ToString("X");

                            // matching
                            int monitorIndex = 0;
                            // Searches every line of every existing block, ignoring case, for the
                            // id as a substring. The first matching block wins. The search runs
                            // again for each key, so the index stays correct after earlier inserts
                            // have shifted the blocks.
                            foreach (var existingMonitor in parsedResult)
                            {
                                if (existingMonitor.Any(s => s.ToLowerInvariant().Contains((pnpDeviceID.ToLowerInvariant()))))
                                {
                                    monitorIndex = parsedResult.IndexOf(existingMonitor) + r;
                                    break;
                                }
                            }
                            // A matched entry is inserted without a "Monitor N:" header, so it
                            // reads as part of the block above it. Only this branch adds the
                            // EDIDBinary line.
                            if (monitorIndex != 0)
                            {
                                string edid_binar = "";
                                // Writes every EDID byte in decimal followed by a space, for
                                // example {0, 255} gives "0 255 ".
                                foreach (byte ss1 in edid)
                                {
                                    edid_binar += ss1.ToString() + " ";
                                }
                                // The date is built as January 1 of the year plus 7 × week days,
                                // so week 10 gives day 71 of that year.
                                parsedResult.Insert(monitorIndex, new List<string>
                            {
                                "	Environment: Register", "	SerialNumber: " + serialNumber2, "	SerialHex: " + serialHex,"	EDIDBinary: "+ edid_binar, "	KeyManufacturer: " + KeyManufacturerName,
                                "	ManufactureDate: " + new DateTime(manufactureYear, 1, 1).AddDays(((7 * manufactureWeek))),"	DeviceId: " + deviceCode, "	PNPDEviceID: " + pnpDeviceID, "	Screen Size: " + screen_size
                             });
                            }
                            else
                            {
                                numberOfMonitor += 1;
                                parsedResult.Add(new List<string>
                            {
                                "Monitor " + numberOfMonitor +":","	Environment: Register", "	SerialNumber: " + serialNumber2, "	SerialHex: " + serialHex, "	KeyManufacturer: " + KeyManufacturerName,
                                "	ManufactureDate: " + new DateTime(manufactureYear, 1, 1).AddDays(((7 * manufactureWeek))),"	DeviceId: " + deviceCode, "	PNPDEviceID: " + pnpDeviceID, "	Screen Size: " + screen_size
                            });
                            }
                        }
                        else
                        {
                            // matching
                            int monitorIndex = 0;
                            // Keys whose EDID is missing are matched the same way, so their error
                            // line still sits under the right monitor.
                            foreach (var existingMonitor in parsedResult)
                            {
                                if (existingMonitor.Any(s => s.ToLowerInvariant().Contains((pnpDeviceID.ToLowerInvariant()))))
                                {
                                    monitorIndex = parsedResult.IndexOf(existingMonitor) + r;
                                    break;
                                }
                            }
                            if (monitorIndex != 0)
                            {
                                parsedResult.Insert(monitorIndex, new List<string>
                                {
                                    "	Environment: Register",
                                    "Error: Cannot collect information from register."
                                });
                            }
                            else
                            {
                                numberOfMonitor += 1;
                                parsedResult.Add(new List<string>
                                {
                                    "Monitor " + numberOfMonitor +":","	Environment: Register",
                                    "	Error: Cannot collect information from register."
                                });
                            }
                        }
                    }
                }

                catch (Exception ex)
                {
                    // Any exception in the registry section skips every key that remains, adding
                    // only this line.
                    parsedResult.Add(new List<string> { "Register cannot be scanned! Error: " + ex.Message });
                }

                // Read WMI (WmiMonitorID)

                try
                {
                    string model = "";
                    string serial = "";
                    string vesaManufactureName = "";
                    string DeviceIdWmi = "";
                    string pnpidWmi = "";
                    // Uses its own searcher on root\wmi, addressed by IP rather than hostname. It
                    // is rewindable, unlike the first query.
                    ManagementObjectCollection searchervar =
                            new ManagementObjectSearcher("SELECT * FROM WmiMonitorID")
                            {
                                Options =
                                {
                                    ReturnImmediately = true,
                                    Rewindable = true,
                                    Timeout = new TimeSpan(0, 15, 0)
                                },
                                            Scope = new ManagementScope(@"\\" + ip + @"\root\wmi")

                            }
                            .Get();
                    foreach (var data in searchervar)
                    {
                        // GetFromWmi returns "" for any property it cannot read.
                        serial = GetFromWmi(data, "SerialNumberID");
                        // Hex bytes are joined by dashes, for example serial "AB" gives "41-42".
                        string serialHex = BitConverter.ToString(Encoding.Default.GetBytes(serial));
                        model = GetFromWmi(data, "UserFriendlyName");
                        vesaManufactureName = GetFromWmi(data, "ManufacturerName");
                        // When the week or year could not be read, Convert.ToInt32("") throws a
                        // FormatException. That ends this section with the WmiMonitorID error
                        // line.
                        int manufactureWeek = Convert.ToInt32(GetFromWmi(data, "WeekOfManufacture"));
                        int manufactureYear = Convert.ToInt32(GetFromWmi(data, "YearOfManufacture"));
                        DeviceIdWmi = GetFromWmi(data, "ProductCodeID");
                        pnpidWmi = GetFromWmi(data, "InstanceName");
                        // WmiMonitorID entries are matched on ProductCodeID, not on the PNP id
                        // used for registry entries.
                        int monitorIndex = 0;
                        foreach (var existingMonitor in parsedResult)
                        {
                            if (existingMonitor.Any(s => s.ToLowerInvariant().Contains((DeviceIdWmi.ToLowerInvariant()))))
                            {
                                monitorIndex = parsedResult.IndexOf(existingMonitor) + r;
                                break;
                            }
                        }
                        if (monitorIndex != 0)
                        {
                            parsedResult.Insert(monitorIndex, new List<string>
                                {
                                "	Environment: Wmi", "	Model: " + model, "	SerialNumber: " + serial, "	SerialHex: " + serialHex, "	VesaManufacturer: ",  "	KeyManufacturer: " + vesaManufactureName, "	ManufactureDate: " + new DateTime(manufactureYear, 1, 1).AddDays(((7 * manufactureWeek))),
                                "	DeviceId: " + DeviceIdWmi, "	PNPDEviceID:" + pnpidWmi
                                 });
                        }
                        else
                        {
                            numberOfMonitor += 1;
                            parsedResult.Add(new List<string>
                            {
                                "Monitor " + numberOfMonitor +":","	Environment: Wmi", "	Model: " + model, "	SerialNumber: " + serial, "	SerialHex: " + serialHex, "	VesaManufacturer: ", "	KeyManufacturer: " + vesaManufactureName, "	ManufactureDate: " + new DateTime(manufactureYear, 1, 1).AddDays(((7 * manufactureWeek))),
                                "	DeviceId: " + DeviceIdWmi, "	PNPDEviceID:" + pnpidWmi
                            });
                        }
                    }
                    searchervar.Dispose();
                }

                catch (Exception ex)
                {
                    parsedResult.Add(new List<string> { " Wmi (WmiMonitorID) cannot be scanned. Error: " + ex.Message });
                }

            }
            catch (Exception ex)
            {
                // Catches anything the inner handlers miss, such as a failure while creating the
                // first searcher.
                parsedResult.Add(new List<string> { "Error: " + ex.Message });
            }
            return parsedResult;
        }

        /// <summary>
        /// Needs Objregistry and MboParamsBIN to have been set by ScanMonitors first. It refills
        /// the shared parameter object with hive, key and value name, then calls
        /// StdRegProv.GetBinaryValue with a ten-minute timeout.
        /// </summary>
        public static byte[] GetBinaryValue(Regconvertor.RegHive hive, string keyname, string valueName)
        {
            MboParamsBIN["hDefKey"] = hive;
            MboParamsBIN["sSubKeyName"] = keyname;
            MboParamsBIN["sValueName"] = valueName;
            ManagementBaseObject MboValue = null;
            MboValue = Objregistry.InvokeMethod("GetBinaryValue", MboParamsBIN, new InvokeMethodOptions(null, new TimeSpan(0, 10, 0)));
            // A null reply gives null. Otherwise the uValue property is cast to a byte array.
            if (MboValue == null) return null;
            return (byte[])MboValue["uValue"];
        }

        /// <summary>
        /// Turns a WmiMonitorID property into a string. Week, year and InstanceName are converted
        /// directly, while the other properties are arrays of 16-bit character codes that become a
        /// string.
        /// </summary>
        private static string GetFromWmi(ManagementBaseObject queryObj, string propName)
        {
            string a = null;
            try
            {
                if (propName == "WeekOfManufacture" || propName == "YearOfManufacture" || propName == "InstanceName")
                {
                    a = Convert.ToString(queryObj[propName]);
                }
                else
                {
                    ushort[] ourString = (ushort[])queryObj[propName];
                    char[] ourCharArray = new char[ourString.Length];
                    Array.Copy(ourString, ourCharArray, ourString.Length);
                    a = new string(ourCharArray);
                    // Trims trailing NUL padding first, then whitespace, so fixed-length padded
                    // arrays give plain text.
                    a = a.Trim(new char[1]);
                    a = a.Trim();
                }

            }

            catch (Exception)
            {
                // Any failure yields "", for example a missing property, a null array, or a value
                // that is not a ushort array.
                a = "";
            }

            return a;

        }

        /// <summary>
        /// Clamps the length instead of throwing: Mid("abcdef", 4, 5) returns "ef". An empty input,
        /// or a start at or past the end, returns "".
        /// </summary>
        public static string Mid(string param, int startIndex, int length)
        {
            string result = "";
            if (param.Length > 0 && startIndex < param.Length)
            {
                if (startIndex + length > param.Length)
                {
                    length = param.Length - startIndex;
                }
                result = param.Substring(startIndex, length);
            }
            return result;


        }

        /// <summary>
        /// Copies length elements starting at start into a new array. It throws
        /// IndexOutOfRangeException if start + length exceeds orig.Length.
        /// </summary>
        public static T[] slice<T>(T[] orig, int start, int length)
        {
            T[] ret = new T[length];
            for (int i = 0; i < length; ++i)
                ret[i] = orig[start + i];
            return ret;
        }
    }
}
