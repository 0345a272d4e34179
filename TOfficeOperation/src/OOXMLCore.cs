/*
 * Edits Open XML packages (docx, xlsx, pptx). It sniffs the file type, adds, lists and removes
 * named watermark shapes, reads and writes custom file properties, and extracts or replaces
 * embedded files. OOXMLCoreBase holds the open package and m_bChanged and drives each operation.
 * Subclasses supply how to open the package, what the workspaces are, which part holds a
 * workspace's watermarks and how to write a watermark into it. Watermarks are found again by the
 * prefix on their naming element, then climbed m_nTopLevel parents up to the element removed as a
 * whole. Open must come before any other call, and Close saves only when an edit set m_bChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;
using NPOI.POIFS.FileSystem;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using V = DocumentFormat.OpenXml.Vml;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace TOfficeOperationCore
{
    // Our own watermark shapes are named WMPrefix + the watermark's name (DrawingML cNvPr name,
    // VML shape id); no other shape is touched.
    public abstract class OOXMLCoreBase
    {
        internal const string WMPrefix = "OOXMLWM_";
        /// <summary>
        /// 841.9 high by 595.3 wide in points, in the (height, width) order of WaterMarkSize.
        /// </summary>
        internal static readonly WaterMarkSize A4 = new WaterMarkSize(841.9, 595.3);
        /// <summary>
        /// Declared on the root of each generated XML fragment, so the fragment parses on its own
        /// with any of these prefixes.
        /// </summary>
        protected const string NsDecl = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" "
            + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" "
            + "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" "
            + "xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" "
            + "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" "
            + "xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\"";
        protected OpenXmlPackage m_package;
        protected bool m_bChanged;
        protected int m_nTopLevel;          // levels from the naming element up to the watermark's own element

        public static FileType CheckFileType(string path, bool bThrow)
        {
            try
            {
                using FileStream fs = File.OpenRead(path);
                // A zip starts with "PK"; anything else is tried as an OLE compound file.
                if (fs.ReadByte() == 'P' && fs.ReadByte() == 'K')
                {
                    fs.Position = 0;
                    using ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read);
                    using StreamReader sr = new StreamReader(zip.GetEntry("[Content_Types].xml").Open());
                    string ct = sr.ReadToEnd();
                    // Matches the main part's content type. For
                    // "...wordprocessingml.document.main+xml", "wordprocessingml" matches, [.\w]*
                    // takes ".document", then ".main+xml" follows. The ms-word form covers
                    // macro-enabled types.
                    return Regex.IsMatch(ct, @"(wordprocessingml|ms-word)[.\w]*\.main\+xml") ? FileType.WORD
                        : Regex.IsMatch(ct, @"(spreadsheetml|ms-excel)[.\w]*\.main\+xml") ? FileType.EXCEL
                        : Regex.IsMatch(ct, @"(presentationml|ms-powerpoint)[.\w]*\.main\+xml") ? FileType.PPT : FileType.NONE;
                }
                fs.Position = 0;
                // Binary formats are told apart by a top-level stream: WordDocument, Workbook or
                // Book, or PowerPoint Document.
                DirectoryNode root = new POIFSFileSystem(fs).Root;
                return root.HasEntry("WordDocument") ? FileType.WORD97
                    : root.HasEntry("Workbook") || root.HasEntry("Book") ? FileType.EXCEL97
                    : root.HasEntry("PowerPoint Document") ? FileType.PPT97 : FileType.NONE;
            }
            catch (Exception) when (!bThrow)
            {
                // The filter lets exceptions through when bThrow is true. Otherwise an unreadable
                // file, a zip without [Content_Types].xml or a non-OLE file gives NONE.
                return FileType.NONE;
            }
        }

        public ulong Open(string path, bool isEditable, bool autoSave, long maxCharactersInPart)
        {
            try
            {
                // MaxCharactersInPart caps how large a part the SDK will load.
                m_package = OpenPackage(path, isEditable, new OpenSettings { AutoSave = autoSave, MaxCharactersInPart = maxCharactersInPart });
                m_bChanged = false;
                return ErrCodeDefine.NOERROR;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("open {0} failed: {1}", path, e.Message);
                return ErrCodeDefine.OPENFILE_FAILED;
            }
        }

        public ulong Close()
        {
            // Saves only when an edit set m_bChanged, then disposes and clears the package.
            if (m_bChanged)
                m_package.Save();
            m_package.Dispose();
            m_package = null;
            return ErrCodeDefine.NOERROR;
        }

        protected abstract OpenXmlPackage OpenPackage(string path, bool isEditable, OpenSettings settings);
        public abstract WorkSpaceInfoList GetWorkSpaceInfo();
        // The part that holds the workspace's watermarks; null when missing and not bCreate.
        protected abstract OpenXmlPart GetWaterMarkPart(WorkSpaceInfo ws, bool bCreate);
        protected abstract void AddWaterMark(OpenXmlPart part, WaterMarkInfo wm, string imageId);

        public ulong SetWaterMark(WorkSpaceInfo ws)
        {
            // With bCreate true, the subclass adds the header or drawing part when it is missing.
            OpenXmlPart part = GetWaterMarkPart(ws, true);
            foreach (WaterMarkInfo wm in ws.WaterMarks)
            {
                string imageId = null;
                if (wm.Type == TargetElementType.image)
                {
                    // Stops at the first missing image with FILE_NOT_FOUND; watermarks added
                    // before it stay, with m_bChanged already set.
                    if (!File.Exists(wm.ImagePath))
                        return ErrCodeDefine.FILE_NOT_FOUND;
                    // The content type comes from the extension, lowered, with jpg mapped to jpeg:
                    // logo.JPG gives image/jpeg and mark.png gives image/png. The image is a child
                    // of the watermark part, so its relationship id is valid in that part's XML.
                    ImagePart image = part.AddNewPart<ImagePart>("image/" + Path.GetExtension(wm.ImagePath).TrimStart('.').ToLowerInvariant().Replace("jpg", "jpeg"), null);
                    using (FileStream fs = File.OpenRead(wm.ImagePath))
                        image.FeedData(fs);
                    imageId = part.GetIdOfPart(image);
                }
                AddWaterMark(part, wm, imageId);
                m_bChanged = true;
            }
            return ErrCodeDefine.NOERROR;
        }

        // Fits each watermark to the workspace first.
        public ulong SetWaterMarkEx(WorkSpaceInfo ws)
        {
            // Overwrites the caller's watermarks: each starts at 0,0 and takes the workspace size,
            // so it covers the whole page or sheet area.
            foreach (WaterMarkInfo wm in ws.WaterMarks)
            {
                wm.Coor = new WaterMarkCoor();
                wm.Size = ws.Size;
            }
            return SetWaterMark(ws);
        }

        public ulong ReplaceWaterMark(WorkSpaceInfo ws)
        {
            // Deleting by name before adding keeps one copy per name; a failed delete returns its
            // code and nothing is added.
            ulong status = DelWaterMark(ws);
            return status != ErrCodeDefine.NOERROR ? status : SetWaterMark(ws);
        }

        public ulong DelWaterMark(WorkSpaceInfo ws)
        {
            OpenXmlPart part = GetWaterMarkPart(ws, false);
            if (part == null)
                return ErrCodeDefine.NOERROR;
            // Matching uses names only; the other fields of ws.WaterMarks are ignored here.
            HashSet<string> names = ws.WaterMarks.Select(wm => wm.Name).ToHashSet();
            // FindWaterMarks returns a finished list, so removing elements from the tree inside
            // this loop doesn't disturb the enumeration.
            foreach (OpenXmlElement e in FindWaterMarks(part).Where(e => names.Contains(ReadWaterMark(e).Name)))
            {
                // Each attribute in the relationships namespace under the element, such as a
                // picture's r:embed or VML imagedata's r:id, names a child part that is deleted
                // along with it.
                foreach (OpenXmlAttribute rel in e.Descendants().SelectMany(d => d.GetAttributes()).Where(a => a.NamespaceUri == "http://schemas.openxmlformats.org/officeDocument/2006/relationships"))
                    part.DeletePart(rel.Value);
                e.Remove();
                m_bChanged = true;
            }
            return ErrCodeDefine.NOERROR;
        }

        public WorkSpaceInfoList GetAllWaterMark()
        {
            WorkSpaceInfoList list = GetWorkSpaceInfo();
            foreach (WorkSpaceInfo ws in list)
            {
                OpenXmlPart part = GetWaterMarkPart(ws, false);
                // Every workspace gets a list, which is empty when there is no part or no
                // watermark.
                ws.WaterMarks = new WaterMarkInfoList();
                if (part != null)
                    ws.WaterMarks.AddRange(FindWaterMarks(part).Select(ReadWaterMark));
            }
            return list;
        }

        static string MarkOf(OpenXmlElement e)
        {
            // DrawingML shapes are named by cNvPr's name attribute and VML shapes by the shape's
            // id. Only attributes without a namespace count.
            string attr = e.LocalName == "cNvPr" ? "name" : e is V.Shape ? "id" : null;
            // When the attribute is missing, FirstOrDefault gives a default attribute whose Value
            // is null, so the element is no mark.
            return attr == null ? null : e.GetAttributes().FirstOrDefault(a => a.LocalName == attr && a.NamespaceUri == "").Value;
        }

        List<OpenXmlElement> FindWaterMarks(OpenXmlPart part)
        {
            List<OpenXmlElement> list = new List<OpenXmlElement>();
            foreach (OpenXmlElement mark in part.RootElement.Descendants().Where(d => MarkOf(d)?.StartsWith(WMPrefix) == true))
            {
                OpenXmlElement e = mark;
                // Climbs from the naming element to the element holding the whole watermark. For
                // xlsx (3 levels): xdr:cNvPr → xdr:nvSpPr → xdr:sp → xdr:absoluteAnchor.
                for (int i = 0; i < m_nTopLevel; ++i)
                    e = e.Parent;
                list.Add(e);
            }
            return list;
        }

        protected static string Invariant(FormattableString s) { return FormattableString.Invariant(s); }
        protected static string Esc(string s) { return SecurityElement.Escape(s ?? ""); }
        /// <summary>
        /// 12700 EMU per point, rounded to the nearest EMU: 72 pt gives 914400.
        /// </summary>
        protected static long Emu(double pt) { return (long)Math.Round(pt * 12700); }
        protected static double Pt(long emu) { return emu / 12700.0; }

        // A DrawingML text shape or picture (pptx: ns "p", xlsx: ns "xdr").
        protected static string DrawingMLXml(string ns, WaterMarkInfo wm, string imageId, uint id)
        {
            string nv = Invariant($"<{ns}:cNvPr id=\"{id}\" name=\"{Esc(WMPrefix + wm.Name)}\"/>");
            // PresentationML requires p:nvPr inside the non-visual properties; the spreadsheet
            // drawing form has none.
            string nvPr = ns == "p" ? "<p:nvPr/>" : "";
            string xfrm = Invariant($"<a:xfrm><a:off x=\"{Emu(wm.Coor.X)}\" y=\"{Emu(wm.Coor.Y)}\"/><a:ext cx=\"{Emu(wm.Size.Width)}\" cy=\"{Emu(wm.Size.Height)}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom>");
            // A picture stretches the image that imageId refers to over the whole box.
            if (imageId != null)
                return $"<{ns}:pic {NsDecl}><{ns}:nvPicPr>{nv}<{ns}:cNvPicPr/>{nvPr}</{ns}:nvPicPr><{ns}:blipFill><a:blip r:embed=\"{imageId}\"/><a:stretch><a:fillRect/></a:stretch></{ns}:blipFill><{ns}:spPr>{xfrm}</{ns}:spPr></{ns}:pic>";
            TextInfo t = wm.TextInfo;
            // Text sits unwrapped and centered in an unfilled box. sz is in hundredths of a point,
            // so FontSize 36 gives 3600 and 10.5 gives 1050. User text is escaped before it goes
            // into attributes or text nodes.
            return Invariant($"<{ns}:sp {NsDecl}><{ns}:nvSpPr>{nv}<{ns}:cNvSpPr/>{nvPr}</{ns}:nvSpPr><{ns}:spPr>{xfrm}<a:noFill/></{ns}:spPr><{ns}:txBody><a:bodyPr wrap=\"none\" anchor=\"ctr\"/><a:lstStyle/><a:p><a:pPr algn=\"ctr\"/>")
                + Invariant($"<a:r><a:rPr lang=\"en-US\" sz=\"{(int)(t.FontSize * 100)}\"><a:solidFill><a:srgbClr val=\"{Esc(t.Color)}\"/></a:solidFill><a:latin typeface=\"{Esc(t.FontName)}\"/></a:rPr><a:t>{Esc(t.Text)}</a:t></a:r></a:p></{ns}:txBody></{ns}:sp>");
        }

        protected virtual WaterMarkInfo ReadWaterMark(OpenXmlElement e)
        {
            // Position and size come from the first a:xfrm under the element, and font details
            // from the first run's properties.
            A.Transform2D xfrm = e.Descendants<A.Transform2D>().First();
            A.RunProperties rp = e.Descendants<A.RunProperties>().FirstOrDefault();
            // FontSize goes back from hundredths (3600 gives 36) and is 0 when sz is absent. Text
            // joins all a:t runs. A shape without runs gets an empty TextInfo.
            return new WaterMarkInfo
            {
                Name = MarkOf(e.Descendants().First(d => MarkOf(d) != null)).Substring(WMPrefix.Length),
                Type = e.Descendants<A.Blip>().Any() ? TargetElementType.image : TargetElementType.text,
                Coor = new WaterMarkCoor { X = Pt(xfrm.Offset.X), Y = Pt(xfrm.Offset.Y) },
                Size = new WaterMarkSize(Pt(xfrm.Extents.Cy), Pt(xfrm.Extents.Cx)),
                TextInfo = rp == null ? new TextInfo() : new TextInfo
                {
                    FontName = rp.GetFirstChild<A.LatinFont>()?.Typeface,
                    FontSize = (rp.FontSize?.Value ?? 0) / 100.0,
                    Color = rp.Descendants<A.RgbColorModelHex>().FirstOrDefault()?.Val,
                    Text = string.Concat(e.Descendants<A.Text>().Select(x => x.Text))
                }
            };
        }

        // Next free drawing object id of a shape tree or drawing.
        protected static uint NextId(OpenXmlElement root)
        {
            // Highest cNvPr id under root plus one, or 1 when there is none: ids 2 and 5 give 6.
            return root.Descendants().Where(d => d.LocalName == "cNvPr").Select(d => uint.Parse(d.GetAttribute("id", "").Value)).DefaultIfEmpty(0u).Max() + 1;
        }

        /// <summary>
        /// With bChange false, each embedded object or package part is copied to dirPath under its
        /// part file name. With true, any file of that name found in dirPath is fed back into its
        /// part, and parts without a file are left as they are.
        /// </summary>
        internal ulong EmbedFiles(string dirPath, bool bChange)
        {
            Directory.CreateDirectory(dirPath);
            foreach (OpenXmlPart part in m_package.GetAllParts().Where(p => p is EmbeddedObjectPart || p is EmbeddedPackagePart))
            {
                string file = Path.Combine(dirPath, Path.GetFileName(part.Uri.OriginalString));
                if (!bChange)
                {
                    using Stream src = part.GetStream();
                    using FileStream dst = File.Create(file);
                    src.CopyTo(dst);
                }
                else if (File.Exists(file))
                {
                    using FileStream src = File.OpenRead(file);
                    part.FeedData(src);
                    m_bChanged = true;
                }
            }
            return ErrCodeDefine.NOERROR;
        }

        // Custom file properties: the same part in all three formats.
        CustomFilePropertiesPart PropertiesPart(bool bCreate)
        {
            CustomFilePropertiesPart part = m_package.GetPartsOfType<CustomFilePropertiesPart>().FirstOrDefault();
            if (part == null && bCreate)
            {
                // A new part gets an empty Properties root so that SetProperty can append to it.
                part = m_package.AddNewPart<CustomFilePropertiesPart>();
                part.Properties = new Properties();
            }
            return part;
        }

        public ulong SetProperty(CustomProperty pro)
        {
            Properties props = PropertiesPart(true).Properties;
            // A property of the same name is removed first, so setting it twice leaves one entry.
            props.Elements<CustomDocumentProperty>().FirstOrDefault(p => p.Name == pro.Name)?.Remove();
            // The next pid is the highest existing one plus one, starting at 2 when there is none:
            // pids 2 and 3 give 4.
            int pid = props.Elements<CustomDocumentProperty>().Select(p => p.PropertyId.Value).DefaultIfEmpty(1).Max() + 1;
            // Every value is stored as a string variant (vt:lpwstr); a null value becomes empty.
            props.AppendChild(new CustomDocumentProperty(new VTLPWSTR(pro.Value ?? "")) { FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", PropertyId = pid, Name = pro.Name });
            m_bChanged = true;
            return ErrCodeDefine.NOERROR;
        }

        public ulong DelProperty(CustomProperty pro)
        {
            CustomDocumentProperty prop = PropertiesPart(false)?.Properties.Elements<CustomDocumentProperty>().FirstOrDefault(p => p.Name == pro.Name);
            if (prop != null)
            {
                prop.Remove();
                m_bChanged = true;
            }
            return ErrCodeDefine.NOERROR;
        }

        public CustomPropertyList GetAllProperty()
        {
            CustomPropertyList list = new CustomPropertyList();
            CustomFilePropertiesPart part = PropertiesPart(false);
            if (part != null)
                list.AddRange(part.Properties.Elements<CustomDocumentProperty>().Select(p => new CustomProperty { Name = p.Name, Value = p.InnerText }));
            return list;
        }
    }

    // docx: each section is a workspace; a VML shape in its default header.
    public class WMLCore : OOXMLCoreBase
    {
        /// <summary>
        /// Two levels: v:shape → w:pict → w:r, so the whole run is removed.
        /// </summary>
        public WMLCore() { m_nTopLevel = 2; }

        protected override OpenXmlPackage OpenPackage(string path, bool isEditable, OpenSettings settings)
        {
            return WordprocessingDocument.Open(path, isEditable, settings);
        }

        MainDocumentPart Main => ((WordprocessingDocument)m_package).MainDocumentPart;

        /// <summary>
        /// Every sectPr in the body, in document order; ws.Index indexes this list here and in
        /// GetWaterMarkPart.
        /// </summary>
        List<W.SectionProperties> Sections => Main.Document.Body.Descendants<W.SectionProperties>().ToList();

        public override WorkSpaceInfoList GetWorkSpaceInfo()
        {
            WorkSpaceInfoList list = new WorkSpaceInfoList();
            List<W.SectionProperties> sections = Sections;
            for (int i = 0; i < sections.Count; ++i)
            {
                W.PageSize ps = sections[i].GetFirstChild<W.PageSize>();
                // Page size is in twentieths of a point. A missing pgSz falls back to 16838 by
                // 11906, which is 841.9 by 595.3 points.
                list.Add(new WorkSpaceInfo { Name = "section" + (i + 1), Index = i, Size = new WaterMarkSize((ps?.Height?.Value ?? 16838) / 20.0, (ps?.Width?.Value ?? 11906) / 20.0) });
            }
            return list;
        }

        protected override OpenXmlPart GetWaterMarkPart(WorkSpaceInfo ws, bool bCreate)
        {
            W.SectionProperties section = Sections[ws.Index];
            // Takes the first header reference whose type is default or not given.
            W.HeaderReference hr = section.Elements<W.HeaderReference>().FirstOrDefault(h => h.Type == null || h.Type.Value == W.HeaderFooterValues.Default);
            // An existing header is returned even with bCreate; with none and no bCreate, the
            // result is null.
            if (hr != null || !bCreate)
                return hr == null ? null : Main.GetPartById(hr.Id);
            HeaderPart header = Main.AddNewPart<HeaderPart>();
            header.Header = new W.Header(new W.Paragraph());
            // Prepended because header references come first among sectPr's children.
            section.PrependChild(new W.HeaderReference { Type = W.HeaderFooterValues.Default, Id = Main.GetIdOfPart(header) });
            return header;
        }

        protected override void AddWaterMark(OpenXmlPart part, WaterMarkInfo wm, string imageId)
        {
            W.Header header = ((HeaderPart)part).Header;
            // Shapes go into the header's first paragraph; one is appended when the header has
            // none.
            W.Paragraph p = header.GetFirstChild<W.Paragraph>() ?? header.AppendChild(new W.Paragraph());
            TextInfo t = wm.TextInfo;
            // Absolute placement in points, measured from the page edges; Invariant keeps "12.5pt"
            // from becoming "12,5pt" in other cultures.
            string style = Invariant($"position:absolute;margin-left:{wm.Coor.X}pt;margin-top:{wm.Coor.Y}pt;width:{wm.Size.Width}pt;height:{wm.Size.Height}pt;z-index:-251657216;mso-position-horizontal-relative:page;mso-position-vertical-relative:page");
            string shape = imageId != null
                ? $"<v:shape id=\"{Esc(WMPrefix + wm.Name)}\" style=\"{style}\" stroked=\"f\"><v:imagedata r:id=\"{imageId}\" o:title=\"\"/></v:shape>"
                : Invariant($"<v:shape id=\"{Esc(WMPrefix + wm.Name)}\" o:spt=\"136\" style=\"{style}\" fillcolor=\"#{Esc(t.Color)}\" stroked=\"f\"><v:path textpathok=\"t\"/>")
                    + Invariant($"<v:textpath on=\"t\" fitshape=\"t\" style=\"font-family:&quot;{Esc(t.FontName)}&quot;;font-size:{t.FontSize}pt\" string=\"{Esc(t.Text)}\"/></v:shape>");
            // The fragment is parsed inside w:pict with NsDecl, so the v:, o: and r: prefixes
            // resolve.
            p.AppendChild(new W.Run(new W.Picture($"<w:pict {NsDecl}>{shape}</w:pict>")));
        }

        protected override WaterMarkInfo ReadWaterMark(OpenXmlElement e)
        {
            V.Shape shape = e.Descendants<V.Shape>().First();
            V.TextPath tp = shape.GetFirstChild<V.TextPath>();
            // Both styles are searched together: position and size sit on the shape, and font-size
            // on the textpath.
            string style = shape.Style + ";" + tp?.Style;
            // Reads the number after name. A missing value leaves just "0", which parses to 0, and
            // "margin-left:12.5pt" gives "012.5", which parses to 12.5.
            double Get(string name) => double.Parse("0" + Regex.Match(style, name + @":\s*(-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            // ";height" and ";width" match only at the start of a declaration, as the style is
            // written. The font-family pattern skips the optional quote and stops at a quote or
            // semicolon.
            return new WaterMarkInfo
            {
                Name = shape.Id.Value.Substring(WMPrefix.Length),
                Type = tp == null ? TargetElementType.image : TargetElementType.text,
                Coor = new WaterMarkCoor { X = Get("margin-left"), Y = Get("margin-top") },
                Size = new WaterMarkSize(Get(";height"), Get(";width")),
                TextInfo = tp == null ? new TextInfo() : new TextInfo
                {
                    FontName = Regex.Match(style, "font-family:\"?([^\";]*)").Groups[1].Value,
                    FontSize = Get("font-size"),
                    Color = shape.FillColor?.Value.TrimStart('#'),
                    Text = tp.String
                }
            };
        }
    }

    // pptx: each slide master is a workspace; a text shape or picture in its shape tree.
    public class PMLCore : OOXMLCoreBase
    {
        /// <summary>
        /// Two levels: p:cNvPr → p:nvSpPr or p:nvPicPr → p:sp or p:pic.
        /// </summary>
        public PMLCore() { m_nTopLevel = 2; }

        protected override OpenXmlPackage OpenPackage(string path, bool isEditable, OpenSettings settings)
        {
            return PresentationDocument.Open(path, isEditable, settings);
        }

        PresentationPart Pres => ((PresentationDocument)m_package).PresentationPart;

        public override WorkSpaceInfoList GetWorkSpaceInfo()
        {
            WorkSpaceInfoList list = new WorkSpaceInfoList();
            // Every master gets the same presentation slide size, converted from EMU to points.
            P.SlideSize size = Pres.Presentation.SlideSize;
            int count = Pres.Presentation.SlideMasterIdList.Elements<P.SlideMasterId>().Count();
            for (int i = 0; i < count; ++i)
                list.Add(new WorkSpaceInfo { Name = "slidemaster" + (i + 1), Index = i, Size = new WaterMarkSize(Pt(size.Cy), Pt(size.Cx)) });
            return list;
        }

        protected override OpenXmlPart GetWaterMarkPart(WorkSpaceInfo ws, bool bCreate)
        {
            // bCreate is ignored: the slide master part is looked up by its position in the master
            // id list.
            return Pres.GetPartById(Pres.Presentation.SlideMasterIdList.Elements<P.SlideMasterId>().ElementAt(ws.Index).RelationshipId);
        }

        protected override void AddWaterMark(OpenXmlPart part, WaterMarkInfo wm, string imageId)
        {
            P.ShapeTree tree = ((SlideMasterPart)part).SlideMaster.CommonSlideData.ShapeTree;
            // The new shape takes the next free id in the master's shape tree.
            string xml = DrawingMLXml("p", wm, imageId, NextId(tree));
            tree.AppendChild(imageId != null ? new P.Picture(xml) : (OpenXmlElement)new P.Shape(xml));
        }
    }

    // xlsx: each worksheet is a workspace of A4 size; a text shape or picture in its drawing.
    public class SMLCore : OOXMLCoreBase
    {
        /// <summary>
        /// Three levels: xdr:cNvPr → nvSpPr or nvPicPr → sp or pic → absoluteAnchor, so the anchor
        /// is removed too.
        /// </summary>
        public SMLCore() { m_nTopLevel = 3; }

        protected override OpenXmlPackage OpenPackage(string path, bool isEditable, OpenSettings settings)
        {
            return SpreadsheetDocument.Open(path, isEditable, settings);
        }

        WorkbookPart Book => ((SpreadsheetDocument)m_package).WorkbookPart;

        /// <summary>
        /// Only sheets whose part is a worksheet count, so chart sheets don't shift ws.Index
        /// between GetWorkSpaceInfo and GetWaterMarkPart.
        /// </summary>
        List<S.Sheet> Sheets => Book.Workbook.Sheets.Elements<S.Sheet>().Where(s => Book.GetPartById(s.Id) is WorksheetPart).ToList();

        public override WorkSpaceInfoList GetWorkSpaceInfo()
        {
            WorkSpaceInfoList list = new WorkSpaceInfoList();
            List<S.Sheet> sheets = Sheets;
            for (int i = 0; i < sheets.Count; ++i)
                list.Add(new WorkSpaceInfo { Name = sheets[i].Name, Index = i, Size = A4 });
            return list;
        }

        protected override OpenXmlPart GetWaterMarkPart(WorkSpaceInfo ws, bool bCreate)
        {
            WorksheetPart sheet = (WorksheetPart)Book.GetPartById(Sheets[ws.Index].Id);
            // An existing drawing is reused; with none and no bCreate, the result is null.
            if (sheet.DrawingsPart != null || !bCreate)
                return sheet.DrawingsPart;
            DrawingsPart drawing = sheet.AddNewPart<DrawingsPart>();
            drawing.WorksheetDrawing = new Xdr.WorksheetDrawing();
            // AddChild puts the drawing element at its schema position in the worksheet, linked by
            // the new relationship id.
            sheet.Worksheet.AddChild(new S.Drawing { Id = sheet.GetIdOfPart(drawing) });
            return drawing;
        }

        protected override void AddWaterMark(OpenXmlPart part, WaterMarkInfo wm, string imageId)
        {
            Xdr.WorksheetDrawing drawing = ((DrawingsPart)part).WorksheetDrawing;
            string pos = Invariant($"<xdr:pos x=\"{Emu(wm.Coor.X)}\" y=\"{Emu(wm.Coor.Y)}\"/><xdr:ext cx=\"{Emu(wm.Size.Width)}\" cy=\"{Emu(wm.Size.Height)}\"/>");
            // Absolute anchor in EMU from the sheet's top-left corner; clientData closes the
            // anchor, as the schema requires.
            drawing.AppendChild(new Xdr.AbsoluteAnchor($"<xdr:absoluteAnchor {NsDecl}>{pos}{DrawingMLXml("xdr", wm, imageId, NextId(drawing))}<xdr:clientData/></xdr:absoluteAnchor>"));
        }
    }
}
