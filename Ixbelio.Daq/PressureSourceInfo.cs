/*
 * Holds the settings of one pressure source and converts them to and from an XML element and a
 * semicolon-separated string. Serial fields are written only for serial sources and IP fields only
 * for Ethernet ones, and both readers fill the unused group with defaults. Deserialize returns
 * null on any failure; FromXml returns null on the format, argument and null-reference errors it
 * catches.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Net;
using System.Xml.Linq;
using System.Windows;
using Ixbelio.CommAsync;

namespace Ixbelio.Daq {
   public class PressureSourceInfo {
      public static readonly XName RootXName = "IxbelioDAQ";
      /// <summary>
      /// Each source is stored as one element with this name; PressureSourcesInfo.LoadInfos reads
      /// every such child of the document root.
      /// </summary>
      public static readonly XName HeadingXName = "PSource";
      private static readonly XName TypeXName = "InterfaceType";
      private static readonly XName LanguageXName = "CommandLanguage";
      private static readonly XName NameXName = "UserName";
      private static readonly XName ChannelXName = "Channel";
      private static readonly XName SerialNumXName = "SerialNum";
      private static readonly XName TrackingXName = "TrackingNum";
      private static readonly XName CalDueXName = "CalDueDate";
      private static readonly XName SerialPortXName = "SerialPort";
      private static readonly XName BaudXName = "Baud";
      private static readonly XName DataXName = "DataBits";
      private static readonly XName StopXName = "StopBits";
      private static readonly XName ParityXName = "Parity";
      private static readonly XName HandshakeXName = "Handshake";
      private static readonly XName IPXName = "IPAddress";
      private static readonly XName PortXName = "Port";

      public InterfaceType Interface { get;set;}
      public PressureSourceLanguage Language { get;set;}
      public string UserName { get; set; }
      public char Channel { get; set; }
      public string SerialNumber { get; set; }
      public string TrackingNumber {get;set;}
      public DateTime? CalDue { get; set; }
      public string SerialPort { get; set; }
      public int BaudRate { get; set; }
      public int DataBits { get; set; }
      public StopBits StopBits { get; set; }
      public Parity Parity { get; set; }
      public Handshake Handshake { get; set; }
      public IPAddress IPAddress { get; set; }
      public int Port { get; set; }
      

      public virtual XElement ToXml() {
         XElement heading = new XElement(HeadingXName);
         heading.Add(new XElement(TypeXName, Interface.ToString()));
         heading.Add(new XElement(LanguageXName, Language.ToString()));
         heading.Add(new XElement(ChannelXName, Channel.ToString()));
         heading.Add(new XElement(NameXName, UserName));
         heading.Add(new XElement(SerialNumXName, SerialNumber));
         heading.Add(new XElement(TrackingXName, TrackingNumber));
         // A null CalDue writes an empty element, which FromXml reads back as null through its
         // inner catch.
         heading.Add(new XElement(CalDueXName, CalDue));
         if (Interface == InterfaceType.Serial) {
            heading.Add(new XElement(SerialPortXName, SerialPort));
            heading.Add(new XElement(BaudXName, BaudRate));
            heading.Add(new XElement(DataXName, DataBits));
            heading.Add(new XElement(ParityXName, Parity.ToString()));
            heading.Add(new XElement(StopXName, StopBits.ToString()));
            heading.Add(new XElement(HandshakeXName, Handshake.ToString()));
         } else if (Interface == InterfaceType.Ethernet) {
            heading.Add(new XElement(IPXName, IPAddress.ToString()));
            heading.Add(new XElement(PortXName, Port));
         }
         return heading;
      }

      /// <summary>
      /// A missing element makes Enum.Parse, IPAddress.Parse and the int casts throw
      /// ArgumentNullException, an ArgumentException. A malformed number or address throws
      /// FormatException. A missing Channel element fails on the index with a
      /// NullReferenceException. All three become a null result.
      /// </summary>
      public static PressureSourceInfo FromXml(XElement parameters) {
         try {
            // These defaults cover the connection group the interface doesn't use; the branch
            // below overwrites the serial or Ethernet group from the XML.
            PressureSourceInfo info = new PressureSourceInfo() {
               Interface = (InterfaceType)Enum.Parse(typeof(InterfaceType), (string)parameters.Element(TypeXName)),
               Language = (PressureSourceLanguage)Enum.Parse(typeof(PressureSourceLanguage), (string)parameters.Element(LanguageXName)),
               UserName = (string)parameters.Element(NameXName),
               SerialNumber = (string)parameters.Element(SerialNumXName),
               TrackingNumber = (string)parameters.Element(TrackingXName),
               Channel = ((string)parameters.Element(ChannelXName))[0],

               SerialPort = "COM1",
               BaudRate = 57600,
               DataBits = 8,
               Parity = Parity.None,
               StopBits = StopBits.One,
               Handshake = Handshake.None,
               IPAddress = IPAddress.Any,
               Port = 0
            };
            if (info.Interface == InterfaceType.Serial) {
               info.SerialPort = (string)parameters.Element(SerialPortXName);
               info.BaudRate = (int)parameters.Element(BaudXName);
               info.DataBits = (int)parameters.Element(DataXName);
               info.Parity = (Parity)Enum.Parse(typeof(Parity), (string)parameters.Element(ParityXName));
               info.StopBits = (StopBits)Enum.Parse(typeof(StopBits), (string)parameters.Element(StopXName));
               info.Handshake = (Handshake)Enum.Parse(typeof(Handshake), (string)parameters.Element(HandshakeXName));
            } else if (info.Interface == InterfaceType.Ethernet) {
               info.IPAddress = IPAddress.Parse((string)parameters.Element(IPXName));
               info.Port = (int)parameters.Element(PortXName);
            }
            // Example: <CalDueDate /> has an empty value, so the DateTime? cast throws and CalDue
            // becomes null instead of the whole entry failing; a missing element casts straight to
            // null.
            try{
               info.CalDue = (DateTime?)parameters.Element(CalDueXName);
            } catch {
               info.CalDue = null;
            }
            return info;
         } catch(FormatException) {
            return null;
         } catch(ArgumentException){
            return null;
         } catch(NullReferenceException){
            return null;
         }
      }

      /// <summary>
      /// Field order is interface;language;name;channel, then port;baud;data bits;stop
      /// bits;parity;handshake for serial or ip;port for Ethernet. Enums are written as ints.
      /// Serial number, tracking number and calibration date are left out.
      /// </summary>
      public string Serialize() {
         StringBuilder sb = new StringBuilder();
         sb.Append((int)Interface);
         sb.Append(";");
         sb.Append((int)Language);
         sb.Append(";");
         // Semicolons are stripped from the name so that Split in Deserialize keeps the fields
         // aligned; a name "A;B" is saved as "AB".
         sb.Append(UserName.Replace(";", ""));
         sb.Append(";");
         sb.Append(Channel);
         // Only a manual source ends at the channel, with no separator after it.
         if(Interface != InterfaceType.Manual) sb.Append(";");
         if (Interface == InterfaceType.Serial) {
            sb.Append(SerialPort);
            sb.Append(";");
            sb.Append(BaudRate);
            sb.Append(";");
            sb.Append(DataBits);
            sb.Append(";");
            sb.Append((int)StopBits);
            sb.Append(";");
            sb.Append((int)Parity);
            sb.Append(";");
            sb.Append((int)Handshake);
         } else if (Interface == InterfaceType.Ethernet) {
            sb.Append(IPAddress.ToString());
            sb.Append(";");
            sb.Append(Port);
         }
         return sb.ToString();
      }

      /// <summary>
      /// Reads fields in the order Serialize writes them. Any missing field, parse error or empty
      /// channel lands in the catch and yields null. The int-to-enum casts accept values that no
      /// member defines.
      /// </summary>
      public static PressureSourceInfo Deserialize(string s) {
         PressureSourceInfo info;
         try {
            info = new PressureSourceInfo();
            string[] fields = s.Split(new char[] { ';' });
            int i = 0;
            info.Interface = (InterfaceType)int.Parse(fields[i++]);
            info.Language = (PressureSourceLanguage)int.Parse(fields[i++]);
            info.UserName = fields[i++];
            info.Channel = fields[i++][0];

            if (info.Interface == InterfaceType.Serial) {
               info.SerialPort = fields[i++];
               info.BaudRate = int.Parse(fields[i++]);
               info.DataBits = int.Parse(fields[i++]);
               info.StopBits = (StopBits)int.Parse(fields[i++]);
               info.Parity = (Parity)int.Parse(fields[i++]);
               info.Handshake = (Handshake)int.Parse(fields[i++]);
               info.IPAddress = new IPAddress(0);
               info.Port = 0;
            } else if (info.Interface == InterfaceType.Ethernet) {
               // Ethernet and other interfaces get serial defaults, with the port name from
               // PressureSourceInfoControl.
               info.SerialPort = PressureSourceInfoControl.GetDefaultSerialPort();
               info.BaudRate = 57600;
               info.DataBits = 8;
               info.StopBits = StopBits.One;
               info.Parity = Parity.None;
               info.Handshake = Handshake.None;

               info.IPAddress = IPAddress.Parse(fields[i++]);
               info.Port = int.Parse(fields[i++]);
            } else {
               info.SerialPort = PressureSourceInfoControl.GetDefaultSerialPort();
               info.BaudRate = 57600;
               info.DataBits = 8;
               info.StopBits = StopBits.One;
               info.Parity = Parity.None;
               info.Handshake = Handshake.None;
               info.IPAddress = new IPAddress(0);
               info.Port = 0;
            }
         } catch {
            info = null;
         }
         return info;
      }

      /// <summary>
      /// WPF item controls with no template show this string, so sources are listed by their user
      /// name.
      /// </summary>
      public override string ToString() {
         return UserName;
      }
   }
}
