/*
 * Reads and edits legacy binary Office files stored as OLE compound files. All three kinds get
 * custom document properties, and xls files also get named watermark shapes on worksheet drawings.
 * open loads the whole file into a POIFSFileSystem, reads or creates the
 * DocumentSummaryInformation, then calls the subclass Load hook. Edits change only that in-memory
 * state and set m_bChanged, and Close writes it out through Write. The doc and ppt classes report
 * one A4 workspace and refuse watermark calls. The xls class turns point coordinates into cell
 * anchors and back, so GetAllWaterMark reports what SetWaterMark placed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using NPOI.DDF;
using NPOI.HPSF;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.FileSystem;
using NPOI.SS.UserModel;
using TOfficeOperationCore;
using CustomProperty = TOfficeOperationCore.CustomProperty;

namespace ParseOfficeFormat.ole
{
    // The 97 binary formats; custom properties through HPSF (DocumentSummaryInformation's user-defined section).
    public abstract class AbsCompoundFile
    {
        /// <summary>
        /// Whole file in memory after open; every later read and the final write use this copy.
        /// </summary>
        protected POIFSFileSystem m_fs;
        protected DocumentSummaryInformation m_dsi;
        /// <summary>
        /// Set only by an edit that really changes something; Close writes only when it is true.
        /// </summary>
        protected bool m_bChanged;
        string m_path;
        bool m_bReadOnly;

        public ulong open(string path, bool bReadOnly)
        {
            try
            {
                // The file stream is closed once the file system has read it, so Close can
                // recreate the same path.
                using (FileStream fs = File.OpenRead(path))
                    m_fs = new POIFSFileSystem(fs);
                // A file without the summary stream gets a fresh, empty one, which is written on
                // save.
                m_dsi = m_fs.Root.HasEntry(DocumentSummaryInformation.DEFAULT_STREAM_NAME)
                    ? (DocumentSummaryInformation)PropertySetFactory.Create(m_fs.Root, DocumentSummaryInformation.DEFAULT_STREAM_NAME)
                    : PropertySetFactory.CreateDocumentSummaryInformation();
                m_path = path;
                m_bReadOnly = bReadOnly;
                m_bChanged = false;
                // Load runs last, after m_fs is set, so a subclass can build on it; any exception
                // here or earlier gives OPENFILE_FAILED.
                Load();
                return ErrCodeDefine.NOERROR;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("open {0} failed: {1}", path, e.Message);
                return ErrCodeDefine.OPENFILE_FAILED;
            }
        }

        /// <summary>
        /// Hook run at the end of open; the base reads nothing beyond the properties.
        /// </summary>
        protected virtual void Load() { }

        /// <summary>
        /// The properties are written back into the root before the file system is serialized, so
        /// they are part of the output.
        /// </summary>
        protected virtual void Write(Stream stream)
        {
            m_dsi.Write(m_fs.Root, DocumentSummaryInformation.DEFAULT_STREAM_NAME);
            m_fs.WriteFileSystem(stream);
        }

        // dst: another path to write to, or null for the opened file.
        public ulong Close(object dst, bool bSave)
        {
            // Writing needs all three: a save request, a change and a writable open. A null dst
            // means the opened path, which File.Create truncates first.
            if (bSave && m_bChanged && !m_bReadOnly)
            {
                using FileStream fs = File.Create((string)dst ?? m_path);
                Write(fs);
            }
            // The file system is closed whether or not anything was written.
            m_fs.Close();
            return ErrCodeDefine.NOERROR;
        }

        public abstract WorkSpaceInfoList GetWorkSpace();
        public abstract ulong SetWaterMark(WorkSpaceInfo ws);
        public abstract ulong DeleteWaterMark(WorkSpaceInfo ws);
        public abstract WorkSpaceInfoList GetAllWaterMark();

        public ulong ReplaceWaterMark(WorkSpaceInfo ws)
        {
            ulong status = DeleteWaterMark(ws);
            // Deletes by name first, then adds; a failed delete returns its code and nothing is
            // added.
            return status != ErrCodeDefine.NOERROR ? status : SetWaterMark(ws);
        }

        public ulong SetProperty(CustomProperty pro)
        {
            // The user-defined section may not exist yet; a new one is created and assigned back
            // at the end so the change reaches m_dsi.
            CustomProperties cps = m_dsi.CustomProperties ?? new CustomProperties();
            // Put replaces a property of the same name; a null value is stored as an empty string.
            cps.Put(pro.Name, pro.Value ?? "");
            m_dsi.CustomProperties = cps;
            m_bChanged = true;
            return ErrCodeDefine.NOERROR;
        }

        public ulong DelProperty(CustomProperty pro)
        {
            CustomProperties cps = m_dsi.CustomProperties;
            // Remove gives null when the name isn't there, so m_bChanged flips only on a real
            // removal.
            if (cps != null && cps.Remove(pro.Name) != null)
            {
                m_dsi.CustomProperties = cps;
                m_bChanged = true;
            }
            return ErrCodeDefine.NOERROR;
        }

        public CustomPropertyList GetAllProperty()
        {
            CustomPropertyList list = new CustomPropertyList();
            CustomProperties cps = m_dsi.CustomProperties;
            // Each value is turned into a string; a null value stays null.
            if (cps != null)
                foreach (string name in cps.NameSet())
                    list.Add(new CustomProperty { Name = name, Value = cps[name]?.ToString() });
            return list;
        }

        /// <summary>
        /// doc and ppt expose the whole file as one workspace named document, of A4 size.
        /// </summary>
        protected static WorkSpaceInfoList OneWorkSpace()
        {
            return new WorkSpaceInfoList { new WorkSpaceInfo { Name = "document", Size = OOXMLCoreBase.A4 } };
        }
    }

    // Stand-in: no served package writes doc drawings, so every watermark call is not supported.
    public class WordCompoundFile : AbsCompoundFile
    {
        public override WorkSpaceInfoList GetWorkSpace() { return OneWorkSpace(); }
        public override ulong SetWaterMark(WorkSpaceInfo ws) { return ErrCodeDefine.NOT_SUPPORTED; }
        public override ulong DeleteWaterMark(WorkSpaceInfo ws) { return ErrCodeDefine.NOT_SUPPORTED; }
        public override WorkSpaceInfoList GetAllWaterMark() { throw new NotSupportedException("doc watermarks"); }
    }

    // Stand-in: no served package writes ppt drawings, so every watermark call is not supported.
    public class PptCompoundFile : AbsCompoundFile
    {
        public override WorkSpaceInfoList GetWorkSpace() { return OneWorkSpace(); }
        public override ulong SetWaterMark(WorkSpaceInfo ws) { return ErrCodeDefine.NOT_SUPPORTED; }
        public override ulong DeleteWaterMark(WorkSpaceInfo ws) { return ErrCodeDefine.NOT_SUPPORTED; }
        public override WorkSpaceInfoList GetAllWaterMark() { throw new NotSupportedException("ppt watermarks"); }
    }

    // xls: each sheet is a workspace of A4 size; a text box or picture on its drawing (HSSF).
    public class ExcelCompoundFile : AbsCompoundFile
    {
        /// <summary>
        /// Built over the same m_fs in Load, so sheets and drawings come from the opened file.
        /// </summary>
        HSSFWorkbook m_wb;

        protected override void Load() { m_wb = new HSSFWorkbook(m_fs); }

        protected override void Write(Stream stream)
        {
            // The workbook writes the whole file itself, so the edited properties are handed to it
            // rather than written into m_fs.
            m_wb.DocumentSummaryInformation = m_dsi;
            m_wb.Write(stream);
        }

        public override WorkSpaceInfoList GetWorkSpace()
        {
            WorkSpaceInfoList list = new WorkSpaceInfoList();
            // Index is the sheet position that GetSheetAt uses in the other methods.
            for (int i = 0; i < m_wb.NumberOfSheets; ++i)
                list.Add(new WorkSpaceInfo { Name = m_wb.GetSheetName(i), Index = i, Size = OOXMLCoreBase.A4 });
            return list;
        }

        // Cell sizes in points: columns (1/1024 offsets) and rows (1/256 offsets).
        static double ColumnWidth(ISheet sheet, int col) { return sheet.GetColumnWidthInPixels(col) * 0.75; }
        /// <summary>
        /// ColumnWidth turns pixels into points (× 0.75, at 96 pixels per inch); RowHeight uses the
        /// sheet default for a row never created.
        /// </summary>
        static double RowHeight(ISheet sheet, int row) { return sheet.GetRow(row)?.HeightInPoints ?? sheet.DefaultRowHeightInPoints; }

        /// <summary>
        /// Walks cells from 0, subtracting each size until pos lies inside one, then takes the rest
        /// as a fraction of that cell times scale. With columns of 48 pt and pos 100: 100 − 48 − 48
        /// leaves 4 in column 2, and the offset is 4/48 × 1024 = 85.
        /// </summary>
        static void ToCell(Func<int, double> size, double pos, int scale, out int index, out int offset)
        {
            for (index = 0; pos >= size(index); ++index)
                pos -= size(index);
            offset = (int)(pos / size(index) * scale);
        }

        static double ToPoints(Func<int, double> size, int index, int offset, int scale)
        {
            // Inverse of ToCell, rounded to 0.1 pt: column 2 with offset 85 gives 96 + 85 ×
            // 48/1024 ≈ 99.98, which rounds to 100.0.
            return Math.Round(Enumerable.Range(0, index).Sum(size) + offset * size(index) / scale, 1);
        }

        /// <summary>
        /// Names are stored with a NUL terminator, which is trimmed before any comparison.
        /// </summary>
        static string NameOf(HSSFShape shape) { return shape.ShapeName?.TrimEnd('\0'); }

        public override ulong SetWaterMark(WorkSpaceInfo ws)
        {
            ISheet sheet = m_wb.GetSheetAt(ws.Index);
            HSSFPatriarch patriarch = (HSSFPatriarch)sheet.CreateDrawingPatriarch();
            Func<int, double> cols = c => ColumnWidth(sheet, c), rows = r => RowHeight(sheet, r);
            foreach (WaterMarkInfo wm in ws.WaterMarks)
            {
                // Each edge is converted on its own, left and right through columns and top and
                // bottom through rows, giving the two cell corners of the anchor.
                ToCell(cols, wm.Coor.X, 1024, out int col1, out int dx1);
                ToCell(cols, wm.Coor.X + wm.Size.Width, 1024, out int col2, out int dx2);
                ToCell(rows, wm.Coor.Y, 256, out int row1, out int dy1);
                ToCell(rows, wm.Coor.Y + wm.Size.Height, 256, out int row2, out int dy2);
                HSSFClientAnchor anchor = new HSSFClientAnchor(dx1, dy1, dx2, dy2, col1, row1, col2, row2);
                HSSFSimpleShape shape;
                if (wm.Type == TargetElementType.image)
                {
                    // A missing image stops the loop with FILE_NOT_FOUND before m_bChanged is set;
                    // shapes added earlier in the loop stay in the workbook.
                    if (!File.Exists(wm.ImagePath))
                        return ErrCodeDefine.FILE_NOT_FOUND;
                    // A .png path in any case is stored as PNG, and any other extension as JPEG.
                    PictureType type = wm.ImagePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? PictureType.PNG : PictureType.JPEG;
                    shape = (HSSFPicture)patriarch.CreatePicture(anchor, m_wb.AddPicture(File.ReadAllBytes(wm.ImagePath), type));
                }
                else
                {
                    shape = patriarch.CreateTextbox(anchor);
                    IFont font = m_wb.CreateFont();
                    font.FontName = wm.TextInfo.FontName;
                    font.FontHeightInPoints = wm.TextInfo.FontSize;
                    // Color is hex RRGGBB: "FF0000" parses to 0xFF0000 and splits into 255, 0, 0.
                    // HSSF fonts take the index of the nearest palette entry.
                    int rgb = Convert.ToInt32(wm.TextInfo.Color, 16);
                    font.Color = m_wb.GetCustomPalette().FindSimilarColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb).Indexed;
                    HSSFRichTextString text = new HSSFRichTextString(wm.TextInfo.Text);
                    text.ApplyFont(font);
                    shape.String = text;
                    // Text boxes get no fill and no border, so only the text shows.
                    shape.IsNoFill = true;
                    shape.LineStyle = LineStyle.None;
                }
                // NPOI leaves HSSFShape.Name's setter unimplemented: set the shape-name property through its protected SetPropertyValue.
                typeof(HSSFShape).GetMethod("SetPropertyValue", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(shape,
                    new object[] { new EscherComplexProperty(EscherProperties.GROUPSHAPE__SHAPENAME, true, Encoding.Unicode.GetBytes(OOXMLCoreBase.WMPrefix + wm.Name + "\0")) });
            }
            m_bChanged = true;
            return ErrCodeDefine.NOERROR;
        }

        public override ulong DeleteWaterMark(WorkSpaceInfo ws)
        {
            HSSFPatriarch patriarch = (HSSFPatriarch)m_wb.GetSheetAt(ws.Index).DrawingPatriarch;
            // A sheet without a drawing yields an empty list. ToList takes the matches first, so
            // removing shapes doesn't change the collection being walked. A shape matches only on
            // its full prefixed name.
            foreach (HSSFShape shape in patriarch?.Children.Where(s => ws.WaterMarks.Any(wm => NameOf(s) == OOXMLCoreBase.WMPrefix + wm.Name)).ToList() ?? new())
            {
                patriarch.RemoveShape(shape);
                m_bChanged = true;
            }
            return ErrCodeDefine.NOERROR;
        }

        public override WorkSpaceInfoList GetAllWaterMark()
        {
            WorkSpaceInfoList list = GetWorkSpace();
            foreach (WorkSpaceInfo ws in list)
            {
                ISheet sheet = m_wb.GetSheetAt(ws.Index);
                Func<int, double> cols = c => ColumnWidth(sheet, c), rows = r => RowHeight(sheet, r);
                ws.WaterMarks = new WaterMarkInfoList();
                // Only simple shapes whose name carries the prefix count; a sheet without a
                // drawing gives an empty list.
                foreach (HSSFSimpleShape shape in ((HSSFPatriarch)sheet.DrawingPatriarch)?.Children.OfType<HSSFSimpleShape>().Where(s => NameOf(s)?.StartsWith(OOXMLCoreBase.WMPrefix) == true) ?? [])
                {
                    HSSFClientAnchor a = (HSSFClientAnchor)shape.Anchor;
                    // Position comes from the top-left corner. Size is the bottom-right corner
                    // minus it, through rows for height and columns for width.
                    double x = ToPoints(cols, a.Col1, a.Dx1, 1024), y = ToPoints(rows, a.Row1, a.Dy1, 256);
                    WaterMarkInfo wm = new WaterMarkInfo
                    {
                        Name = NameOf(shape).Substring(OOXMLCoreBase.WMPrefix.Length),
                        Type = shape is HSSFPicture ? TargetElementType.image : TargetElementType.text,
                        Unit = Unit.Excel,
                        Coor = new WaterMarkCoor { X = x, Y = y },
                        Size = new WaterMarkSize(ToPoints(rows, a.Row2, a.Dy2, 256) - y, ToPoints(cols, a.Col2, a.Dx2, 1024) - x)
                    };
                    // Text details come from the font of the first character only.
                    if (shape is HSSFTextbox && shape.String is HSSFRichTextString text && text.Length > 0)
                    {
                        IFont font = m_wb.GetFontAt(text.GetFontAtIndex(0));
                        // A palette index with no color gives 000000; ToHexString writes
                        // uppercase, e.g. FF0000.
                        byte[] rgb = m_wb.GetCustomPalette().GetColor(font.Color)?.RGB ?? new byte[3];
                        wm.TextInfo = new TextInfo { FontName = font.FontName, FontSize = font.FontHeightInPoints, Color = Convert.ToHexString(rgb), Text = text.String };
                    }
                    ws.WaterMarks.Add(wm);
                }
            }
            return list;
        }
    }
}
