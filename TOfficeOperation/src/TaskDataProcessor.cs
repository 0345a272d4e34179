/*
 * Converts between the task and result XML and the OOInterfaceData items that
 * TOfficeOperationMgr.CallInterface runs. ParseMultiple turns each interface element into one
 * queued item carrying the frame's group id, paths, watermarks and properties. GenerateResultData
 * serialises the same items under one OOXMLResult root after their Result and output fields are
 * filled in. Missing watermark attributes get fixed defaults. A missing param element, an unknown
 * enum name or a malformed number throws, and the whole document is then rejected.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace TOfficeOperationCore
{
    // Task XML in, result XML out (formats in README.md).
    public static class TaskDataProcessor
    {
        public static OOInterfaceDataQueue ParseMultiple(Stream stream, uint groupId)
        {
            OOInterfaceDataQueue queue = new OOInterfaceDataQueue();
            // Only direct interface children are read, and the root element's name is not checked.
            foreach (XElement elem in XElement.Load(stream).Elements("interface"))
            {
                XElement param = elem.Element("param");
                // Every item starts from this parse, so path, dirpath and dstpath are read
                // whatever the interface name is.
                OOInterfaceData odata = ParseParamGetAllEmbedFile(param);
                // Case-sensitive, and it throws on an unknown name, which stops parsing of every
                // interface in the document.
                odata.Interface = Enum.Parse<OOInterface>((string)elem.Attribute("name"));
                odata.GroupID = groupId;
                odata.WaterMarks = ParseWaterMarks(param.Element("watermarks"));
                // Never null after parsing. Without a propertys element it is simply empty, as for
                // getcustomproperty.
                odata.Propertys = new CustomPropertyList();
                foreach (XElement pro in param.Elements("propertys").Elements("property"))
                    odata.Propertys.Add(new CustomProperty { Name = (string)pro.Attribute("name"), Value = (string)pro.Attribute("val") });
                queue.Enqueue(odata);
            }
            return queue;
        }

        public static WaterMarkInfoList ParseWaterMarks(XElement watermarks)
        {
            WaterMarkInfoList list = new WaterMarkInfoList();
            // A missing watermarks element gives an empty list rather than null.
            if (watermarks == null)
                return list;
            foreach (XElement e in watermarks.Elements("watermark"))
            {
                // Defaults for missing attributes: type text, position 0,0, height 100 and width
                // 300, Arial at size 36, colour C0C0C0, and an empty name and text. ImagePath
                // stays null when there is no image attribute.
                list.Add(new WaterMarkInfo
                {
                    Name = (string)e.Attribute("name") ?? "",
                    Type = Enum.Parse<TargetElementType>((string)e.Attribute("type") ?? "text"),
                    Coor = new WaterMarkCoor { X = Number(e, "x", 0), Y = Number(e, "y", 0) },
                    Size = new WaterMarkSize(Number(e, "height", 100), Number(e, "width", 300)),
                    TextInfo = new TextInfo
                    {
                        FontName = (string)e.Attribute("fontname") ?? "Arial",
                        FontSize = Number(e, "fontsize", 36),
                        Color = (string)e.Attribute("color") ?? "C0C0C0",
                        Text = (string)e.Attribute("text") ?? ""
                    },
                    ImagePath = (string)e.Attribute("image")
                });
            }
            return list;
        }

        static double Number(XElement e, string name, double dflt)
        {
            string val = (string)e.Attribute(name);
            // The invariant culture makes "72.5" parse the same under any machine locale. A
            // non-numeric value throws FormatException.
            return val == null ? dflt : double.Parse(val, CultureInfo.InvariantCulture);
        }

        // getallembedfile and changeembedfile share one parse of param.
        public static OOInterfaceData ParseParamGetAllEmbedFile(XElement param)
        {
            // Missing attributes leave these fields null. A null DstPath is what puts EmbedFile
            // into extraction mode.
            return new OOInterfaceData
            {
                Path = (string)param.Attribute("path"),
                DirPath = (string)param.Attribute("dirpath"),
                DstPath = (string)param.Attribute("dstpath")
            };
        }

        public static OOInterfaceData ParseParamChangeEmbedFile(XElement param)
        {
            return ParseParamGetAllEmbedFile(param);
        }

        public static byte[] GenerateResultData(OOInterfaceDataQueue queue)
        {
            // Returns null for an empty queue, since there is then no group id for the root.
            if (queue == null || queue.Count == 0)
                return null;
            // The group id comes from the first item. ParseMultiple gives every item of one
            // document the same id.
            XElement root = new XElement("OOXMLResult", new XAttribute("groupid", queue.Peek().GroupID));
            foreach (OOInterfaceData odata in queue)
            {
                XElement elem = new XElement("interface", new XAttribute("name", odata.Interface), new XAttribute("path", odata.Path ?? ""),
                    new XAttribute("result", odata.Result.ToString("x")));
                foreach (WorkSpaceInfo ws in odata.WorkSpaces ?? new WorkSpaceInfoList())
                {
                    // If WaterMarks is null, the workspace element gets no children, because
                    // XElement ignores null content.
                    elem.Add(new XElement("workspace", new XAttribute("name", ws.Name), new XAttribute("width", ws.Size.Width), new XAttribute("height", ws.Size.Height),
                        ws.WaterMarks?.Select(wm => new XElement("watermark", new XAttribute("name", wm.Name), new XAttribute("type", wm.Type),
                            new XAttribute("x", wm.Coor.X), new XAttribute("y", wm.Coor.Y), new XAttribute("width", wm.Size.Width), new XAttribute("height", wm.Size.Height),
                            new XAttribute("fontname", wm.TextInfo.FontName ?? ""), new XAttribute("fontsize", wm.TextInfo.FontSize),
                            new XAttribute("color", wm.TextInfo.Color ?? ""), new XAttribute("text", wm.TextInfo.Text ?? "")))));
                }
                // Property values are returned only for getcustomproperty. Set and delete calls
                // report just their status.
                if (odata.Interface == OOInterface.getcustomproperty && odata.Propertys != null)
                    elem.Add(new XElement("propertys", odata.Propertys.Select(p => new XElement("property", new XAttribute("name", p.Name), new XAttribute("val", p.Value ?? "")))));
                root.Add(elem);
            }
            // XElement.ToString omits the XML declaration, so the reply is the bare root element
            // encoded as UTF-8.
            return Encoding.UTF8.GetBytes(root.ToString());
        }
    }
}
