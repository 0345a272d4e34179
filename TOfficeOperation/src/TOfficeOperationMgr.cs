/*
 * Runs parsed interface requests against documents and stores each outcome as a status code on the
 * request itself. CallInterface walks a queue and dispatches on the interface. Watermark listing
 * and custom-property calls go to Program, embedded-file calls go to EmbedFile, and every other
 * interface goes to Program.TaskProcessingOne. An exception only sets that item's status, so the
 * rest of the queue still runs. EmbedFile picks a document core from the detected file type, then
 * opens, processes and closes the document with it.
 */
using System;
using System.IO;
using TOfficeOperation;

namespace TOfficeOperationCore
{
    public static class TOfficeOperationMgr
    {
        /// <summary>
        /// Sets type in every case, to NONE when CheckFileType does not recognise the file, and
        /// then returns 0xE8071004.
        /// </summary>
        public static ulong GetFileType(string path, ref FileType type)
        {
            type = OOXMLCoreBase.CheckFileType(path, false);
            return type == FileType.NONE ? 0xE8071004UL : ErrCodeDefine.NOERROR;
        }

        // Runs each item through Program's own task methods and keeps status and results in it.
        public static void CallInterface(ref OOInterfaceDataQueue queue)
        {
            // Items are updated in place and stay in the queue, so GenerateResultData can later
            // build the reply from this same queue.
            foreach (OOInterfaceData odata in queue)
            {
                try
                {
                    switch (odata.Interface)
                    {
                        case OOInterface.getallwatermark:
                        case OOInterface.getallwatermarks:
                            odata.Result = Program.GetAllWaterMark(odata.Path, out WorkSpaceInfoList listWorkSpace);
                            odata.WorkSpaces = listWorkSpace;
                            break;
                        case OOInterface.setcustomproperty:
                        case OOInterface.delcustomproperty:
                        case OOInterface.getcustomproperty:
                            // The list passes through a local and is stored back afterwards, so
                            // whatever TaskProcessingPro leaves in it reaches the item, such as
                            // the values that getcustomproperty reads.
                            CustomPropertyList listPros = odata.Propertys;
                            odata.Result = Program.TaskProcessingPro(odata.Path, odata.Interface, ref listPros);
                            odata.Propertys = listPros;
                            break;
                        case OOInterface.getallembedfile:
                            odata.Result = GetAllEmbedFile(odata.Path, odata.DirPath);
                            break;
                        case OOInterface.changeembedfile:
                            odata.Result = ChangeEmbedFile(odata.Path, odata.DirPath, odata.DstPath);
                            break;
                        default:
                            odata.Result = Program.TaskProcessingOne(odata.Path, odata.Interface, odata.WaterMarks);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any exception thrown while dispatching leaves this status, and the full
                    // exception text goes to the log.
                    odata.Result = 0xE8070004UL;
                    Logger.Instance.Error("{0} {1}", odata.Path, e.ToString());
                }
                // Printed for every item as lowercase hex with no leading zeros, so success prints
                // 0. The tests search for this line.
                Console.WriteLine("{0} {1} 执行结果 {2:x}", odata.Interface, odata.Path, odata.Result);
                Logger.Instance.Error("{0} {1} 执行结果 {2:x}", odata.Interface, odata.Path, odata.Result);
                if (odata.Interface == OOInterface.getcustomproperty && odata.Propertys != null)
                    foreach (CustomProperty pro in odata.Propertys)
                        Console.WriteLine("property name = {0} property val ={1}", pro.Name, pro.Value);
                // WorkSpaces is null for interfaces that do not list watermarks, so an empty list
                // is iterated instead.
                foreach (WorkSpaceInfo ws in odata.WorkSpaces ?? new WorkSpaceInfoList())
                    foreach (WaterMarkInfo wm in ws.WaterMarks)
                        Console.WriteLine("workspace name = {0} watermark name = {1} type ={2} text = {3}", ws.Name, wm.Name, wm.Type, wm.TextInfo.Text);
            }
        }

        public static ulong GetAllEmbedFile(string path, string dirPath)
        {
            return EmbedFile(path, dirPath, null);
        }

        public static ulong ChangeEmbedFile(string path, string dirPath, string dstPath)
        {
            return EmbedFile(path, dirPath, dstPath);
        }

        // Without dstPath: writes the embedded parts into dirPath; with it: a copy whose parts are
        // replaced by the files of the same names in dirPath.
        static ulong EmbedFile(string path, string dirPath, string dstPath)
        {
            FileType ft = FileType.NONE;
            // A file that is not recognised stops here with the same code that GetFileType
            // returns.
            if (GetFileType(path, ref ft) != ErrCodeDefine.NOERROR)
                return 0xE8071004UL;
            // WORD, PPT and EXCEL map to WMLCore, PMLCore and SMLCore. Any other recognised type
            // gets NOT_SUPPORTED.
            OOXMLCoreBase core = ft == FileType.WORD ? new WMLCore() : ft == FileType.PPT ? new PMLCore() : ft == FileType.EXCEL ? new SMLCore() : null;
            if (core == null)
                return ErrCodeDefine.NOT_SUPPORTED;
            try
            {
                // In change mode, the source is copied to dstPath after creating its folder and
                // overwriting any existing file. Only the copy is opened and edited, so the source
                // stays unchanged.
                if (dstPath != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dstPath)));
                    File.Copy(path, dstPath, true);
                    path = dstPath;
                }
                ulong status = core.Open(path, dstPath != null, false, 0);
                // If Open fails, Close is not called and Open's status is returned as it is.
                if (status != ErrCodeDefine.NOERROR)
                    return status;
                try
                {
                    status = core.EmbedFiles(dirPath, dstPath != null);
                }
                finally
                {
                    // Close always runs once Open has succeeded, but the first error is kept. If
                    // EmbedFiles fails and Close returns NOERROR, the EmbedFiles code is returned.
                    ulong v = core.Close();
                    if (status == ErrCodeDefine.NOERROR)
                        status = v;
                }
                return status;
            }
            catch (Exception e)
            {
                // In change mode path already points to the copy, so the log names dstPath.
                Logger.Instance.Error("{0} {1}", path, e.ToString());
                return 0xE8070004UL;
            }
        }
    }
}
