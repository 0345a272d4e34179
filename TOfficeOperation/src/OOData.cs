/*
 * Data passed between requests and the format cores: watermarks grouped by workspace, workspace
 * lists, custom properties, and the per-request OOInterfaceData carrying its result.
 * WaterMarkInfo, WorkSpaceInfo and their lists implement ICloneable. CloneableList clones item by
 * item, and WorkSpaceInfo also clones its watermark list, so a copy shares no list with the
 * original.
 */
using System;
using System.Collections.Generic;

namespace TOfficeOperationCore
{
    public struct WaterMarkCoor
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct WaterMarkSize
    {
        /// <summary>
        /// Height comes first, then width, as in A4 and in every reader that builds a size.
        /// </summary>
        public WaterMarkSize(double height, double width) { Height = height; Width = width; }
        public double Height { get; set; }
        public double Width { get; set; }
    }

    public struct TextInfo
    {
        public string FontName { get; set; }
        public double FontSize { get; set; }
        public string Color { get; set; }
        public string Text { get; set; }
    }

    public class WaterMarkInfo : ICloneable
    {
        public string Name { get; set; }
        public TargetElementType Type { get; set; }
        public Unit Unit { get; set; }
        public WaterMarkCoor Coor { get; set; }
        public WaterMarkSize Size { get; set; }
        public TextInfo TextInfo { get; set; }
        public string ImagePath { get; set; }

        /// <summary>
        /// Shallow copy: struct members are copied by value, and the strings are immutable and can
        /// be shared.
        /// </summary>
        public object Clone() { return MemberwiseClone(); }
    }

    // A list whose Clone copies each item too.
    public class CloneableList<T> : List<T>, ICloneable where T : ICloneable
    {
        public object Clone()
        {
            // CreateInstance(GetType()) makes the clone the same derived type, so a
            // WaterMarkInfoList clones to a WaterMarkInfoList; the type needs a parameterless
            // constructor.
            CloneableList<T> list = (CloneableList<T>)Activator.CreateInstance(GetType());
            foreach (T item in this)
                list.Add((T)item.Clone());
            return list;
        }
    }

    public class WaterMarkInfoList : CloneableList<WaterMarkInfo> { }

    public class WorkSpaceInfo : ICloneable
    {
        public string Name { get; set; }
        public int Index { get; set; }      // where the core finds the workspace again
        public WaterMarkSize Size { get; set; }
        public WaterMarkInfoList WaterMarks { get; set; }

        public object Clone()
        {
            WorkSpaceInfo ws = (WorkSpaceInfo)MemberwiseClone();
            // MemberwiseClone shares the list, so it is replaced by a deep copy; a null list stays
            // null.
            ws.WaterMarks = (WaterMarkInfoList)WaterMarks?.Clone();
            return ws;
        }
    }

    public class WorkSpaceInfoList : CloneableList<WorkSpaceInfo> { }

    public class CustomProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class CustomPropertyList : List<CustomProperty> { }

    public class OOInterfaceData
    {
        public OOInterface Interface { get; set; }
        public uint GroupID { get; set; }
        public string Path { get; set; }
        public string DirPath { get; set; }
        public string DstPath { get; set; }
        public WaterMarkInfoList WaterMarks { get; set; }
        public CustomPropertyList Propertys { get; set; }
        public ulong Result { get; set; }
        public WorkSpaceInfoList WorkSpaces { get; set; }
    }

    public class OOInterfaceDataQueue : Queue<OOInterfaceData> { }
}
