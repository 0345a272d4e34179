/*
 * Adds, replaces, removes or reads watermarks and custom properties in Word, Excel and PowerPoint
 * files, both OOXML packages and the older binary compound-file formats. It runs in one of two
 * modes. Given a task XML path on the command line, it processes that XML once, optionally against
 * a list of files and folders, and then exits. Otherwise it starts a TCP server and, on Windows,
 * an OCP frame server, and runs worker loops that take queued tasks from OOGlobal.Tasks, execute
 * them through TOfficeOperationMgr.CallInterface and send the result back on the channel the task
 * came from. The per-file helpers pick a WMLCore, PMLCore, SMLCore or compound-file handler from
 * the detected type, open the file, act on it and close it after a successful open; the close
 * status replaces the result only when the operation itself succeeded. Static fields hold the
 * servers, the worker threads and a countdown event that Main waits on until every extra worker
 * has exited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml;
using System.Net.Sockets;

using TOfficeOperationCore;
using DocumentFormat.OpenXml.Packaging;

namespace TOfficeOperation
{
    /// <summary>
    /// Holds the entry point, the batch helpers and the worker loop; every member is static and
    /// shares the fields below.
    /// </summary>
    class Program
    {
        #region Member Variable

        /// <summary>
        /// Main creates it with a count equal to the number of extra worker threads; each of those
        /// threads signals it once on exit, and Main waits on it after its own worker loop returns.
        /// </summary>
        static CountdownEvent  m_cdeventThreads;        //线程信号
        /// <summary>
        /// Stays null unless WorkMode has the TCP_SERVER bit; the worker loop started with true
        /// stops it at shutdown, while replies use the static TCPServer helpers.
        /// </summary>
        static TCPServer       m_tcpServer;             //TCPServer
        /// <summary>
        /// Created only on Windows and only when WorkMode has the OCP_FRAME bit; workers reply to
        /// OCP-sourced tasks through it, so they check it for null first.
        /// </summary>
        static OCPFrameServer  m_ocpServer;             //OCPFrameServer
        /// <summary>
        /// Holds OOXMLWTCount minus one threads; the main thread runs the same loop as the one
        /// remaining worker.
        /// </summary>
        static Thread[]        m_arrWorkerThread;       //OOXML任务工作线程（通过TCPServer和OCPFrameServer读取任务并工作）

        #endregion

        ///<summary>
        /// This method runs in order to worker the watermark
        ///</summary>
        ///<param name="strPath">
        /// A parameter of type <c>string</c>
        /// the specified path 
        ///</param>
        ///<param name="operation">
        /// A parameter of type <c>OOInterface</c>
        /// the type of interface
        ///</param>
        ///<param name="wmInfo0">
        /// A parameter of type <c>WaterMarkInfoList</c>
        /// the parameter of processing watermarker
        ///</param>
        ///<returns>
        /// An object of type <c>ulong</c>
        /// Status Code
        ///</returns>
        internal static ulong TaskProcessingOne(string strPath, OOInterface operation, WaterMarkInfoList wmInfo0)
        {
            // Exactly one of these two handlers is set below, OOXMLCoreBase for the packaged
            // formats and AbsCompoundFile for the 97 binary formats; which one is non-null decides
            // the branch taken after detection.
            OOXMLCoreBase     oxmlCore=null;
            ParseOfficeFormat.ole.AbsCompoundFile oleCore = null;

            // Works on a clone rather than on wmInfo0, which XMLRunEx passes unchanged for every
            // file in its list; only the clone's first entry is adjusted below.
            WaterMarkInfoList wmInfo = (WaterMarkInfoList)wmInfo0.Clone();

            // The detected type selects both the handler and the Unit of the first watermark
            // entry; entries after index 0 keep whatever unit they arrived with.
            FileType type=OOXMLCoreBase.CheckFileType(strPath,false);
            if(type == FileType.WORD)
            {
                wmInfo[0].Unit = Unit.Word;

                oxmlCore=new WMLCore();
            }
            else if(type == FileType.PPT)
            {
                wmInfo[0].Unit = Unit.Ppt;

                oxmlCore=new PMLCore();
            }
            else if(type == FileType.EXCEL)
            {
                oxmlCore=new SMLCore();
                wmInfo[0].Unit = Unit.Excel;

                if (wmInfo[0].Type == TargetElementType.vml)          //测试发现，excel必须把VML的水印换成图片才能打开，所以此处代码就写死了
                    wmInfo[0].Type = TargetElementType.image;
            }
            else if (type == FileType.WORD97)
            {
                // WORD97 shares Unit.Word with OOXML Word; only the handler differs, and the Excel
                // vml-to-image switch has no counterpart for EXCEL97.
                wmInfo[0].Unit = Unit.Word;

                oleCore = new ParseOfficeFormat.ole.WordCompoundFile();
            }
            else if (type == FileType.EXCEL97)
            {
                oleCore = new ParseOfficeFormat.ole.ExcelCompoundFile();
                wmInfo[0].Unit = Unit.Excel;
            }
            else if (type == FileType.PPT97)
            {
                oleCore = new ParseOfficeFormat.ole.PptCompoundFile();
                wmInfo[0].Unit = Unit.Ppt;
            }
            else
                return  0xE8071004UL;

            if (oxmlCore == null && oleCore == null)
            {
                return 0xE807FFFFUL;
            }

            // status starts at NOERROR so that, when the workspace list is empty, the loop leaves
            // it untouched and only Close's result can change it.
            ulong status = ErrCodeDefine.NOERROR;
            if (oxmlCore != null)
            {
                // Open takes the same fixed arguments in every helper here; a failing open returns
                // at once, before the try, so Close is not called.
                status = oxmlCore.Open(strPath,true,false,0);
                if(status!=ErrCodeDefine.NOERROR)
                    return status;

                try
                {
                    try
                    {
                        // Iterates a clone of the workspace list rather than the list the core
                        // returns, so assigning WaterMarks below does not go through the core's
                        // own list.
                        foreach (WorkSpaceInfo wsinfo in (WorkSpaceInfoList)oxmlCore.GetWorkSpaceInfo().Clone())
                        {
                            // Each workspace gets a separate Clone of the prepared list instead of
                            // sharing one instance.
                            wsinfo.WaterMarks = (WaterMarkInfoList)wmInfo.Clone();

                            // An operation outside these four leaves status at its previous value,
                            // so the loop visits every workspace without calling the core.
                            if (operation == OOInterface.setwatermark)
                                status = oxmlCore.SetWaterMark(wsinfo);
                            else if (operation == OOInterface.setwatermarkex)
                                status = oxmlCore.SetWaterMarkEx(wsinfo);
                            else if (operation == OOInterface.replacewatermark)
                                status = oxmlCore.ReplaceWaterMark(wsinfo);
                            else if (operation == OOInterface.delwatermark)
                                status = oxmlCore.DelWaterMark(wsinfo);

                            // The first failing workspace stops the loop and its code is kept over
                            // Close's; workspaces handled before it are not rolled back here.
                            if (status != ErrCodeDefine.NOERROR)
                                break;
                        }
                    }
                    finally
                    {
                        // Close runs even after a failing workspace or one that throws.
                        ulong v = oxmlCore.Close();
                        // A successful run takes Close's status, so a failing Close still
                        // surfaces; for example SetWaterMark returning NOERROR and Close returning
                        // X yields X, while an earlier failure keeps its own code.
                        if (status == ErrCodeDefine.NOERROR)
                            status = v;
                    }
                }
                catch (Exception)
                {
                    // An exception, in the loop or in Close, gives 0xE8070004 and the batch goes on.
                    status = 0xE8070004UL;
                }
            }
            else
            {
                // The compound-file path opens with false as its second argument and, like the
                // OOXML path, returns directly when opening fails.
                status = oleCore.open(strPath, false);
                if (status != ErrCodeDefine.NOERROR)
                    return status;

                // The workspace list is read and cloned before the try block, so an exception here
                // is not turned into 0xE8070004 and propagates to the caller.
                WorkSpaceInfoList listTmp = (WorkSpaceInfoList)oleCore.GetWorkSpace().Clone();
                try
                {
                    try
                    {
                        foreach (WorkSpaceInfo wsinfo in listTmp)
                        {
                            wsinfo.WaterMarks = (WaterMarkInfoList)wmInfo.Clone();
                            // Binary formats size the watermark to each workspace: the first
                            // entry's Size is overwritten with that workspace's height and width,
                            // so a workspace of height 842 and width 595 gives WaterMarkSize(842,
                            // 595).
                            wsinfo.WaterMarks[0].Size = new WaterMarkSize(wsinfo.Size.Height,wsinfo.Size.Width);

                            // The compound-file handler has no separate Ex call, so setwatermarkex
                            // is served by SetWaterMark here.
                            if (operation == OOInterface.setwatermark || operation == OOInterface.setwatermarkex)
                                status = oleCore.SetWaterMark(wsinfo);
                            else if (operation == OOInterface.replacewatermark)
                                status = oleCore.ReplaceWaterMark(wsinfo);
                            else if (operation == OOInterface.delwatermark)
                                status = oleCore.DeleteWaterMark(wsinfo);

                            if (status != ErrCodeDefine.NOERROR)
                                break;
                        }
                    }
                    finally
                    {
                        // Compound files close with null and true; as on the OOXML path, this
                        // status replaces status only when every workspace succeeded.
                        ulong v = oleCore.Close(null,true);
                        oleCore = null;
                        if (status == ErrCodeDefine.NOERROR)
                            status = v;
                    }
                }
                catch (Exception)
                {
                    status = 0xE8070004UL;
                }
            }
            
            // Results are NOERROR, a code from Open, a workspace call or Close, 0xE8071004 for an
            // unsupported type, or 0xE8070004 after an exception.
            return status;
        }
        ///<summary>
        /// This method runs in order to process custom properties
        ///</summary>
        ///<param name="strFilePath">
        /// A parameter of type <c>string</c>
        /// the specified path 
        ///</param>
        ///<param name="operation">
        /// A parameter of type <c>OOInterface</c>
        /// the type of interface
        ///</param>
        ///<param name="listPros">
        /// A parameter of type <c>CustomPropertyList</c>
        /// the parameter of processing propertys
        ///</param>
        ///<returns>
        /// An object of type <c>ulong</c>
        /// Status Code
        ///</returns>
        internal static ulong TaskProcessingPro(string strFilePath, OOInterface operation, ref CustomPropertyList listPros)
        {
            // Unlike TaskProcessingOne, an unsupported type does not return early: status becomes
            // 0xE8071004, both handlers stay null, neither branch runs, and that code is returned.
            ulong status = ErrCodeDefine.NOERROR;
            OOXMLCoreBase oxmlCore = null;
            FileType ft = FileType.NONE;
            ParseOfficeFormat.ole.AbsCompoundFile oleCore = null;
            // ft starts as NONE, so it falls through to the unsupported branch whenever
            // GetFileType leaves it unchanged.
            TOfficeOperationMgr.GetFileType(strFilePath, ref ft);
            if(ft==FileType.WORD)
                oxmlCore=new WMLCore();
            else if(ft==FileType.PPT)
                oxmlCore=new PMLCore();
            else if(ft==FileType.EXCEL)
                oxmlCore=new SMLCore();
            else if (ft == FileType.WORD97)
                oleCore = new ParseOfficeFormat.ole.WordCompoundFile();
            else if (ft == FileType.PPT97)
                oleCore = new ParseOfficeFormat.ole.PptCompoundFile();
            else if (ft == FileType.EXCEL97)
                oleCore = new ParseOfficeFormat.ole.ExcelCompoundFile();
            else
                status = 0xE8071004UL;

            if (oxmlCore != null)
            {
                try
                {
                    // Open sits inside the try here, so an exception while opening also becomes
                    // 0xE8070004, and a failing Open skips both the switch and Close.
                    status = oxmlCore.Open(strFilePath,true,false,0);
                    if (status == ErrCodeDefine.NOERROR)
                    {
                        try
                        {
                            #region do
                            switch(operation)
                            {
                                case OOInterface.delcustomproperty:
                                    {
                                        // The loop does not stop on failure; status holds the code
                                        // of the last property processed.
                                        foreach (CustomProperty pro in listPros)
                                        {
                                            status = oxmlCore.DelProperty(pro);
                                        }
                                    }
                                    break;
                                case OOInterface.setcustomproperty:
                                    {
                                        foreach (CustomProperty pro in listPros)
                                        {
                                            status = oxmlCore.SetProperty(pro);
                                        }
                                    }
                                    break;
                                case OOInterface.getcustomproperty:
                                    {
                                        // The get case replaces the caller's list through ref;
                                        // listPros may be null on entry, as XMLRunEx passes,
                                        // because this case never enumerates it.
                                        listPros = oxmlCore.GetAllProperty();
                                    }
                                    break;
                            }
                            #endregion
                        }
                        finally
                        {
                            // Close runs whenever Open succeeded, even if a property call throws;
                            // its status replaces the result only when that result is still
                            // NOERROR.
                            ulong v=oxmlCore.Close();
                            if (status == ErrCodeDefine.NOERROR)
                                status = v;
                        }
                    }
                }
                catch (Exception)
                {
                    status=0xE8070004UL;
                }
            }
            else if(oleCore!=null)
            {
                try
                {
                    // Same sequence as the OOXML branch: open inside the try, act only after a
                    // successful open, close in finally.
                    status = oleCore.open(strFilePath, false);
                    if (status == ErrCodeDefine.NOERROR)
                    {
                        try
                        {
                            #region do
                            switch (operation)
                            {
                                case OOInterface.delcustomproperty:
                                    {
                                        foreach (CustomProperty pro in listPros)
                                        {
                                            status = oleCore.DelProperty(pro);
                                        }
                                    }
                                    break;
                                case OOInterface.setcustomproperty:
                                    {
                                        foreach (CustomProperty pro in listPros)
                                        {
                                            status = oleCore.SetProperty(pro);
                                        }
                                    }
                                    break;
                                case OOInterface.getcustomproperty:
                                    {
                                        listPros = oleCore.GetAllProperty();
                                    }
                                    break;
                            }
                            #endregion
                        }
                        finally
                        {
                            // Compound files close with null and true, the same arguments the
                            // other helpers use.
                            ulong v = oleCore.Close(null, true);
                            if (status == ErrCodeDefine.NOERROR)
                                status = v;
                        }
                    }
                }
                catch (Exception)
                {
                    status = 0xE8070004UL;
                }
            }
            // For getcustomproperty the list is returned through listPros, and the status says
            // whether it was read.
            return status;
        }

        ///<summary>
        /// This method runs in order to obtain all watermarks
        ///</summary>
        ///<param name="strFilePath">
        /// A parameter of type <c>string</c>
        /// the specified path
        ///</param>
        ///<param name="listWorkSpace">
        /// A parameter of type <c>WorkSpaceInfoList</c>
        /// the parameter of processing WorkSpace
        ///</param>
        ///<returns>
        /// An object of type <c>ulong</c>
        /// Status Code
        ///</returns>
        internal static ulong GetAllWaterMark(string strFilePath, out WorkSpaceInfoList listWorkSpace)
        {
            // listWorkSpace is set to null first so that every return path, including unsupported
            // types and failed opens, leaves the out parameter assigned.
            ulong status = ErrCodeDefine.NOERROR;
            listWorkSpace = null;
            OOXMLCoreBase oxmlCore = null;
            FileType ft = FileType.NONE;
            ParseOfficeFormat.ole.AbsCompoundFile oleCore = null;
            TOfficeOperationMgr.GetFileType(strFilePath, ref ft);
            if (ft == FileType.WORD)
                oxmlCore = new WMLCore();
            else if (ft == FileType.PPT)
                oxmlCore = new PMLCore();
            else if (ft == FileType.EXCEL)
                oxmlCore = new SMLCore();
            else if (ft == FileType.WORD97)
                oleCore = new ParseOfficeFormat.ole.WordCompoundFile();
            else if (ft == FileType.PPT97)
                oleCore = new ParseOfficeFormat.ole.PptCompoundFile();
            else if (ft == FileType.EXCEL97)
                oleCore = new ParseOfficeFormat.ole.ExcelCompoundFile();
            else
                status = 0xE8071004UL;

            if (oxmlCore != null)
            {
                try
                {
                    status = oxmlCore.Open(strFilePath, true, false, 0);

                    #region do
                    if (status == ErrCodeDefine.NOERROR)
                    {
                        try
                        {
                            // The list comes straight from the core with no clone and is kept even
                            // if Close then fails, so a caller can receive a list together with a
                            // non-NOERROR status.
                            listWorkSpace = oxmlCore.GetAllWaterMark();
                        }
                        finally
                        {
                            ulong v = oxmlCore.Close();
                            if (status == ErrCodeDefine.NOERROR)
                                status = v;
                        }
                    }
                    #endregion
                }
                catch (Exception)
                {
                    status = 0xE8070004UL;
                }
            }
            else if (oleCore != null)
            {
                try
                {
                    status = oleCore.open(strFilePath, false);
                    if (status == ErrCodeDefine.NOERROR)
                    {
                        try
                        {
                            #region do
                            // As in the OOXML branch, the list stays assigned whatever Close
                            // returns.
                            listWorkSpace = oleCore.GetAllWaterMark();
                            #endregion
                        }
                        finally
                        {
                            ulong v = oleCore.Close(null, true);
                            if (status == ErrCodeDefine.NOERROR)
                                status = v;
                        }
                    }
                }
                catch (Exception)
                {
                    status = 0xE8070004UL;
                }
            }
            // Callers such as XMLRunEx print the list whenever it is non-null, whatever this
            // status is.
            return status;
        }

        /// <summary>
        /// This method runs in order to execute file which in the xml
        /// </summary>
        /// <param name="XMLPath">
        /// A parameter of type <c>string</c>
        /// the path of task xml
        /// </param>
        static void XMLRun(string XMLPath)
        {
            // Paths of length 0 or 1 are rejected with a console message; Main only calls this
            // with at least two characters.
            if (XMLPath == null || XMLPath.Length <= 1)
            {
                Console.WriteLine("xml路径为空或者太短");
                return;
            }

            FileStream fs = null;
            try
            {
                // Opening sits in the outer try so that a missing or locked file is logged instead
                // of thrown; finally closes the stream either way.
                fs = new FileStream(XMLPath, FileMode.Open, FileAccess.Read);
                try
                {
                    // uint.MaxValue goes where WaterMarkOperationThread passes a task's GroupID.
                    OOInterfaceDataQueue odataQue = TaskDataProcessor.ParseMultiple(fs, uint.MaxValue);
                    if (odataQue != null && odataQue.Count > 0)
                    {
                        // CallInterface updates the queue by reference before GenerateResultData
                        // reads it; the generated data is not used here, unlike in the worker
                        // loop, where it becomes the reply.
                        TOfficeOperationMgr.CallInterface(ref odataQue);
                        TaskDataProcessor.GenerateResultData(odataQue);
                    }
                }
                catch (OpenXmlPackageException oxpe)
                {
                    // Failures are only logged at Info level; nothing is returned, so Main goes on
                    // to return normally.
                    Logger.Instance.Info(OOCommon.StringFormat("执行失败！\r\nOpenXmlPackageException:\r\n{0}", oxpe.ToString()));
                }
                catch (Exception e)
                {
                    Logger.Instance.Info(OOCommon.StringFormat("执行失败！\r\nOpenXmlPackageException:\r\n{0}", e.ToString()));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Info(OOCommon.StringFormat("执行失败！\r\nOpenXmlPackageException:\r\n{0}", e.ToString()));
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs = null;
                }
            }
        }

        /// <summary>
        /// This method runs in order to execute the task xml on every file of the file list.
        /// </summary>
        /// <param name="xmlFilePath">
        /// A parameter of type <c>string</c>
        /// the path of the file list
        /// </param>
        /// <param name="textXMLPath">
        /// A parameter of type <c>string</c>
        /// the path of task xml
        /// </param>
        static void XMLRunEx(string xmlFilePath,string textXMLPath)
        {
            // Only the task XML path is required; a null or too-short file-list path leaves
            // fileList empty, so per-file operations do nothing while embed-file operations, which
            // carry their own paths, still run.
            if (textXMLPath == null || textXMLPath.Length <= 1)
            {
                Console.WriteLine("xml路径为空或者太短");
                return;
            }
            Logger.Instance.Info(textXMLPath);
            List<string> fileList = new List<string>();

            if (xmlFilePath != null && xmlFilePath.Length >= 1)
            {
                // Each line is either a directory, expanded by OOCommon.ScanFiles, or anything
                // else, added as given; a line naming nothing that exists is still added and is
                // handled by the per-file call.
                string[] strlines=File.ReadAllLines(xmlFilePath);
                foreach (string strline in strlines)
                {
                    if (!Directory.Exists(strline))
                        fileList.Add(strline);
                    else
                        OOCommon.ScanFiles(strline, ref fileList);
                }
            }

            FileStream fs = null;
            try
            {
                fs = new FileStream(textXMLPath, FileMode.Open, FileAccess.Read);
                // A stream that cannot seek ends the run without processing anything; finally
                // still closes it.
                if (fs.CanSeek)
                {
                    fs.Seek(0, SeekOrigin.Begin);
                }
                else
                {
                    return;
                }

                OOInterface oif;
                // Scans the whole document; each OOXMLCall element found while scanning is loaded
                // as its own subtree and its interface elements are run in document order.
                using (XmlReader r = XmlReader.Create(fs))
                {
                    while (r.Read())
                    {
                        if (r.NodeType == XmlNodeType.Element)
                        {
                            if (string.Compare(r.Name, "OOXMLCall", true) == 0)
                            {
                                XElement root = XElement.Load(r.ReadSubtree());
                                // If the loaded name fails this check, break leaves the whole scan
                                // loop, not just this element.
                                if (root == null || string.IsNullOrWhiteSpace(root.Name.ToString()) || string.Compare(root.Name.ToString(), "OOXMLCall", true) != 0)
                                    break;

                                foreach (XElement elem in root.Elements("interface"))
                                {
                                    if (elem != null)
                                    {
                                        // The name attribute must match an OOXMLInterface member
                                        // exactly, including case; an unknown name or a missing
                                        // attribute throws, and the outer catch ends the whole
                                        // run.
                                        oif = (OOInterface)Enum.Parse(typeof(OOInterface),elem.Attribute("name").Value);

                                        XElement elemInterface = elem.Element("param");
                                        // An interface without a param element stops all remaining
                                        // interfaces in this OOXMLCall block, because break exits
                                        // the foreach.
                                        if (elemInterface == null)
                                            break;


                                        OOInterfaceData odata = null;
                                        switch (oif)
                                        {
                                                case OOInterface.setwatermark:
                                                case OOInterface.delwatermark:
                                                case OOInterface.replacewatermark:
                                                case OOInterface.setwatermarkex:
                                            {
                                                XElement watermarks = elemInterface.Element("watermarks");
                                                // The watermark list is parsed once and reused for
                                                // every file; TaskProcessingOne clones it before its
                                                // per-type changes.
                                                WaterMarkInfoList waterMarkList = (WaterMarkInfoList)TaskDataProcessor.ParseWaterMarks(watermarks).Clone();

                                                foreach (string path in fileList)
                                                {
                                                    ulong result = TaskProcessingOne(path, oif, waterMarkList);
                                                    Console.WriteLine("{0} 执行结果 {1:x}", path, result);
                                                    // Each file's result is written to the console and
                                                    // logged at Error level in hex, whatever the
                                                    // outcome.
                                                    Logger.Instance.Error("{0} 执行结果 {1:x}", path, result);
                                                }
                                            }
                                            break;
                                        case OOInterface.getallwatermark:
                                        case OOInterface.getallwatermarks:
                                            {
                                                foreach (string path in fileList)
                                                {
                                                    WorkSpaceInfoList listWorkSpace = null;
                                                    // A list can come back with a failing status, and it
                                                    // is printed whenever it is non-null.
                                                    ulong result = GetAllWaterMark(path, out listWorkSpace);
                                                    Console.WriteLine("{0} 执行结果 {1:x}", path, result);
                                                    Logger.Instance.Error("{0} 执行结果 {1:x}", path, result);

                                                    if (listWorkSpace != null)
                                                    {
                                                        foreach (WorkSpaceInfo wsInfo in listWorkSpace)
                                                        {
                                                            Console.WriteLine("workspace name = {0} ************************************", wsInfo.Name);
                                                            Logger.Instance.Error("workspace name = {0} ************************************", wsInfo.Name);
                                                            if (wsInfo.WaterMarks != null)
                                                            {
                                                                foreach (WaterMarkInfo wtInfo in wsInfo.WaterMarks)
                                                                {
                                                                    Console.WriteLine("watermark name = {0} type ={1}", wtInfo.Name, wtInfo.Type);
                                                                    Console.WriteLine("coor x = {0} coor y ={1}", wtInfo.Coor.X, wtInfo.Coor.Y);
                                                                    Console.WriteLine("size width = {0} size height ={1}", wtInfo.Size.Width, wtInfo.Size.Height);
                                                                    Logger.Instance.Error("watermark name = {0} type ={1}", wtInfo.Name, wtInfo.Type);
                                                                    Logger.Instance.Error("coor x = {0} coor y ={1}", wtInfo.Coor.X, wtInfo.Coor.Y);
                                                                    Logger.Instance.Error("size width = {0} size height ={1}", wtInfo.Size.Width, wtInfo.Size.Height);

                                                                    // Font and text are printed only for text, vml and
                                                                    // textart entries; other types show only name, type,
                                                                    // position and size.
                                                                    if (wtInfo.Type == TargetElementType.text || wtInfo.Type == TargetElementType.vml || wtInfo.Type == TargetElementType.textart)
                                                                    {
                                                                        Console.WriteLine("font name = {0} size ={1} color = {2}", wtInfo.TextInfo.FontName, wtInfo.TextInfo.FontSize, wtInfo.TextInfo.Color);
                                                                        Console.WriteLine("t val = {0}",wtInfo.TextInfo.Text);
                                                                        Logger.Instance.Error("font name = {0} size ={1} color = {2}", wtInfo.TextInfo.FontName, wtInfo.TextInfo.FontSize, wtInfo.TextInfo.Color);
                                                                        Logger.Instance.Error("t val = {0}", wtInfo.TextInfo.Text);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        case OOInterface.setcustomproperty:
                                        case OOInterface.delcustomproperty:
                                            {
                                                // The list is built once from propertys/property
                                                // elements, each needing name and val attributes; a
                                                // missing propertys element or attribute throws into
                                                // the outer catch and stops the run.
                                                CustomPropertyList listPros = new CustomPropertyList();
                                                XElement pros = elemInterface.Element("propertys");
                                                foreach (XElement pro in pros.Elements("property"))
                                                {
                                                    CustomProperty tmp = new CustomProperty();
                                                    tmp.Name = pro.Attribute("name").Value;
                                                    tmp.Value = pro.Attribute("val").Value;
                                                    listPros.Add(tmp);
                                                }
                                                foreach (string path in fileList)
                                                {
                                                    // The ref lets TaskProcessingPro replace the list,
                                                    // but for set and delete it only enumerates it, so
                                                    // the same list reaches every file.
                                                    ulong result = TaskProcessingPro(path, oif, ref listPros);
                                                    Console.WriteLine("{0} 执行结果 {1:x}", path, result);
                                                    Logger.Instance.Error("{0} 执行结果 {1:x}", path, result);
                                                }
                                            }
                                            break;
                                        case OOInterface.getcustomproperty:
                                            {
                                                foreach (string path in fileList)
                                                {
                                                    CustomPropertyList proList = null;
                                                    // A fresh null list is passed for each file;
                                                    // TaskProcessingPro fills it only after a successful
                                                    // open.
                                                    ulong result = TaskProcessingPro(path, OOInterface.getcustomproperty, ref proList);
                                                    Console.WriteLine("{0} 执行结果 {1:x} ************************", path, result);
                                                    Logger.Instance.Error("{0} 执行结果 {1:x} ************************", path, result);
                                                    if(proList!=null)
                                                    {
                                                        foreach (CustomProperty pro in proList)
                                                        {
                                                            Console.WriteLine("property name = {0} property val ={1}", pro.Name, pro.Value);
                                                            Logger.Instance.Error("property name = {0} property val ={1}", pro.Name, pro.Value);
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        case OOInterface.getallembedfile:
                                            {
                                                // Embed-file operations ignore fileList and take the
                                                // source and output paths from the param element.
                                                odata = TaskDataProcessor.ParseParamGetAllEmbedFile(elemInterface);

                                                List<string> filePathList = new List<string>();
                                                if (odata != null)
                                                {
                                                    ulong result = 0x08070000;


                                                    if (!Directory.Exists(odata.Path))
                                                    {
                                                        filePathList.Add(odata.Path);
                                                    }
                                                    else
                                                    {
                                                        OOCommon.ScanFiles(odata.Path, ref filePathList);
                                                    }

                                                    // More than one path means a scanned folder: each
                                                    // file gets its own output folder named after it
                                                    // inside DirPath, created if missing, so DirPath out
                                                    // and file a.docx give out/a.docx off Windows. A
                                                    // folder holding a single file takes the else branch
                                                    // and writes straight into DirPath.
                                                    if (filePathList.Count > 1)
                                                    {
                                                        foreach (var file in filePathList)
                                                        {
                                                            string f = Path.GetFileName(file);
                                                            string dir = odata.DirPath;
                                                            // The separator is chosen by platform and the joined
                                                            // name is used as a directory, not a file.
                                                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                                                            {
                                                                dir += "\\" + f;
                                                            }
                                                            else
                                                            {
                                                                dir += "/" + f;
                                                            }
                                                            if (!Directory.Exists(dir))
                                                            {
                                                                Directory.CreateDirectory(dir);
                                                            }
                                                            // The per-file folder exists by this point because
                                                            // it was created just above if missing.
                                                            result = TOfficeOperationMgr.GetAllEmbedFile(file, dir);
                                                            Console.WriteLine("{0} 执行结果 {1:x}", file, result);
                                                            Logger.Instance.Error("{0} 执行结果 {1:x}", file, result);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        result = TOfficeOperationMgr.GetAllEmbedFile(odata.Path, odata.DirPath);
                                                        Console.WriteLine("{0} 执行结果 {1:x}", odata.Path, result);
                                                        Logger.Instance.Error("{0} 执行结果 {1:x}", odata.Path, result);
                                                    }
                                                }
                                            }
                                            break;
                                        case OOInterface.changeembedfile:
                                            {
                                                odata = TaskDataProcessor.ParseParamChangeEmbedFile(elemInterface);
                                                List<string> filePathList = new List<string>();
                                                if (odata != null)
                                                {
                                                    ulong result = 0x08070000;

                                                    // Path may name a single file or a folder, exactly
                                                    // as in getallembedfile.
                                                    if (!Directory.Exists(odata.Path))
                                                    {
                                                        filePathList.Add(odata.Path);
                                                    }
                                                    else
                                                    {
                                                        OOCommon.ScanFiles(odata.Path, ref filePathList);
                                                    }

                                                    // For change, the per-file source folder
                                                    // DirPath/name must already exist, the same layout
                                                    // getallembedfile creates; files without one are
                                                    // skipped with no output, and results go to
                                                    // DstPath/name, which is not created here.
                                                    if (filePathList.Count > 1)
                                                    {
                                                        foreach (var file in filePathList)
                                                        {
                                                            string f=Path.GetFileName(file);
                                                            string dir = odata.DirPath;
                                                            string dst = odata.DstPath;
                                                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                                                            {
                                                                dir += "\\" + f;
                                                                dst += "\\" + f;
                                                            }
                                                            else
                                                            {
                                                                dir += "/" + f;
                                                                dst += "/" + f;
                                                            }

                                                            if (Directory.Exists(dir))
                                                            {
                                                                result = TOfficeOperationMgr.ChangeEmbedFile(file, dir, dst);
                                                                Console.WriteLine("{0} 执行结果 {1:x}", file, result);
                                                                Logger.Instance.Error("{0} 执行结果 {1:x}", file, result);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        result = TOfficeOperationMgr.ChangeEmbedFile(odata.Path, odata.DirPath, odata.DstPath);
                                                        Console.WriteLine("{0} 执行结果 {1:x}", odata.Path, result);
                                                        Logger.Instance.Error("{0} 执行结果 {1:x}", odata.Path, result);
                                                    }
                                                }
                                            }
                                            break;
                                        // Other interface names parse successfully but are ignored
                                        // in this mode.
                                        default:
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception during the scan, the parsing or the per-file calls ends the rest
                // of the run and is logged at Info level.
                Logger.Instance.Info(e.ToString());
            }
            finally
            {
                // XmlReader leaves its input open, so the stream is closed here.
                if (fs != null)
                    fs.Close();
            }
        }
        ///<summary>
        /// This method runs in order to main
        ///</summary>
        ///<param name="args">
        /// A parameter of type <c>string []</c>
        /// the command line arguments
        ///</param>
        static void Main(string[] args)
        {
            // Registers the code-page encodings provider so that legacy encodings become available
            // through Encoding.GetEncoding before any processing starts.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // A null parse result ends the process at once, before logging is started.
            CommandLineArgs cla = CommandLineArgs.ParseCommandLineArgs(args, false);
            if (cla == null)
                return;

            // Logging starts when asked for on the command line or when OOCommon.IsEnableOutputLog
            // reports it enabled; Logger.Instance is used below in either case.
            if (cla.OutputLog || OOCommon.IsEnableOutputLog())
            {
                Logger.Start(cla.MiniLog, cla.UnneedLogType);
            }

            Logger.Instance.Info("OOXMLWaterMark start!");

            //存在xml的情况下走这里
            if (cla.xmlPath != null && cla.xmlPath.Length >=2)
            {
                //存在文件列表的情况下走这里
                if (cla.xmlFilePath != null && cla.xmlFilePath.Length >= 2)
                {
                    XMLRunEx(cla.xmlFilePath,cla.xmlPath);
                }
                else
                {
                    XMLRun(cla.xmlPath);
                }
                

                // The XML batch modes return here without reaching Logger.Stop at the end of Main.
                return;
            }

            if (Logger.IsStart())
            {
                Logger.Instance.Info("OOXMLWaterMark CommandLine: {0}", OOCommon.MergeCommandLineArgs(args));
                Logger.Instance.Info("OOXMLWaterMark CommandLineParse: {0}", cla.ToString());
            }

            Logger.Instance.Info("OOXMLWaterMark start(real)!");
            try
            {
                // GUI mode only restarts the logger and writes a log line; no server or worker is
                // started.
                if (cla.GUI == true)
                {
                    Logger.Start(false, 0u);
                    Logger.Instance.Info("OOXMLWaterMark GUI!");                //运行GUI模式
                }
                else
                {
                    bool bStatus = false;
                    // A WorkMode of zero is treated as all bits set, so the TCP server and, on
                    // Windows, the OCP frame server are both tried.
                    if (0 == cla.WorkMode)
                        cla.WorkMode = uint.MaxValue;

                    /* TCP server setting */
                    if (((uint)IPCMethod.TCP_SERVER & cla.WorkMode) == (uint)IPCMethod.TCP_SERVER)
                    {
                        m_tcpServer = new TCPServer(cla.IP, cla.Port, cla.ListenBacklog);
                        // bStatus records whether at least one server started; the OCP result is
                        // ORed in below, so either server alone is enough to run the workers.
                        bStatus = m_tcpServer.Start();
                        Logger.Instance.Info("OOXMLWaterMark TCPServer try to start! Status[{0}]!", m_tcpServer.IsStart());
                    }

                    /* OCP frame server setting */
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                        && (uint)IPCMethod.OCP_FRAME == (((uint)IPCMethod.OCP_FRAME & cla.WorkMode)))      //只有Windows下才提供OCP通信
                    {
                        m_ocpServer = new OCPFrameServer(cla.LoadDllPath, cla.ExportInterfaceToCall, cla.ExportInterfaceArgs, cla.OFSWTCount);
                        bStatus = m_ocpServer.Start() | bStatus;
                        Logger.Instance.Info("OOXMLWaterMark OCPFrameServer try to start! Status[{0}]!", m_ocpServer.IsStart());
                    }

                    if (bStatus)
                    {
                        Logger.Instance.Info("OOXMLWaterMark server has started successfully!");
                        try
                        {
                            //根据设置，启动工作线程
                            #region 启动工作线程
                            int orgTCount = (int)cla.OOXMLWTCount - 1;
                            // The count is OOXMLWTCount minus one because the main thread runs one
                            // worker loop itself; a count of 4 starts 3 threads plus the main
                            // loop.
                            m_cdeventThreads = new CountdownEvent(orgTCount);
                            m_arrWorkerThread = new Thread[orgTCount];
                            for (int i = 0; i < orgTCount; ++i)
                            {
                                m_arrWorkerThread[i] = new Thread(WaterMarkOperationThread);
                                // Extra threads start with false, so they only signal the
                                // countdown when they exit and never stop the servers.
                                m_arrWorkerThread[i].Start(false);
                            }
                            #endregion

                            //让主线程为工作线程
                            Logger.Instance.Info("OOXMLWaterMark [Main] Wait for all tasks to complete!");
                            // The main thread runs the loop with true: it stops the servers once a
                            // stop is requested, returns, and then waits for the other workers'
                            // signals.
                            WaterMarkOperationThread(true);
                            m_cdeventThreads.Wait();
                            Logger.Instance.Info("OOXMLWaterMark [Main] All tasks completed!");
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Error("OOXMLWaterMark [Main] WorkerThread wrong! Exception:\r\n{0}", e.ToString());
                        }
                        finally
                        {
                            if (null != m_cdeventThreads)
                            {
                                // Disposed here and set to null whether or not the wait completed.
                                m_cdeventThreads.Dispose();
                                m_cdeventThreads = null;
                            }
                        }
                        Logger.Instance.Info("OOXMLWaterMark server has been stopped successfully!");
                    }
                    else
                    {
                        Logger.Instance.Error("OOXMLWaterMark server startup failed!");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("OOXMLWaterMark [Main] Something has gone terribly wrong! Exception:\r\n{0}", e.ToString());
            }

            Logger.Instance.Info("OOXMLWaterMark stops and exits!");
            // Reached after the GUI, server and failed-start paths, but not after the XML batch
            // modes.
            Logger.Stop();
        }

        /// <summary>
        /// Loops until OOGlobal.NeedStopOOXMLTask reports a stop, taking one task at a time from
        /// the shared queue, running it and replying to the channel it came from. obj must be a
        /// boxed bool: true for the main thread's loop, which stops the servers and does not
        /// signal, and false for extra threads, which signal m_cdeventThreads when they leave.
        /// </summary>
        static void WaterMarkOperationThread(object obj)
        {
            Logger.Instance.Info("OOXMLWaterMark [WaterMarkOperationThread] Thread[{0}] start!", Thread.CurrentThread.ManagedThreadId);
            bool bStopTCPServer = (bool)obj;
            TaskData oich = null;
            while (true)
            {
                try
                {
                    // The stop flag is checked before each Get, so a thread finishes the task it
                    // is running before exiting.
                    if (true == OOGlobal.NeedStopOOXMLTask())
                    {
                        if (true == bStopTCPServer)	 			 //1个线程停止TCPServer就够了
                        {
                            // The servers are stopped only while at least one is still running, so
                            // a later pass through this check does nothing more.
                            if ((null != m_tcpServer && true == m_tcpServer.IsStart())
                                || (null != m_ocpServer && true == m_ocpServer.IsStart()))
                            {
                                Logger.Instance.Info("OOXMLWaterMark server is ending...");
                                if (null != m_tcpServer)
                                    m_tcpServer.Stop();
                                if (null != m_ocpServer)
                                    m_ocpServer.Stop();
                                Logger.Instance.Info("OOXMLWaterMark server is over!");
                            }
                        }
                        break;
                    }
                    // Tasks lacking a source or a data stream, or whose stream cannot be read, are
                    // skipped with no reply.
                    oich = OOGlobal.Tasks.Get();
                    if (null != oich && null != oich.Source && null != oich.Data && oich.Data.CanRead)
                    {
                        OOInterfaceDataQueue odataQue = null;
                        try
                        {
                            // The task's GroupID is passed to ParseMultiple along with its data
                            // stream.
                            odataQue = TaskDataProcessor.ParseMultiple(oich.Data, oich.GroupID);
                            if (odataQue != null && odataQue.Count > 0)
                            {
                                TOfficeOperationMgr.CallInterface(ref odataQue);
                            }
                        }
                        catch (OpenXmlPackageException oxpe)
                        {
                            Logger.Instance.Error("OOXMLWaterMark OOXMLTask error! OXPException:\r\n{0}", oxpe.ToString());
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Error("OOXMLWaterMark OOXMLTask error! Exception:\r\n{0}", e.ToString());
                        }
                        finally
                        {
                            // The reply is built in finally so that a parse or call failure still
                            // attempts one; odataQue is null here when parsing threw, and only
                            // non-empty output is sent.
                            byte[] output = TaskDataProcessor.GenerateResultData(odataQue);
                            if (null != output && output.Length > 0)
                            {
                                // Socket tasks get an IO header built from the task's own header
                                // and are answered on the same socket the request came in on; OCP
                                // tasks are answered through m_ocpServer, with Source unboxed as a
                                // uint id.
                                if (TaskSourceType.Socket == oich.SourceType)
                                {
                                    //增加IO头
                                    byte[] IOData = TCPServer.AddIOCPHeader(oich.Header, ref output);

                                    //发送数据
                                    TCPServer.SendData((Socket)oich.Source, IOData, IOData.Length);
                                }
                                else if (TaskSourceType.OCPFrame == oich.SourceType
                                         && null != m_ocpServer)
                                {
                                    m_ocpServer.NotifyReply((uint)oich.Source, ref output);
                                }
                                else
                                {
                                    Logger.Instance.Error("OOXMLWaterMark OOXMLTask reply error!");
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception outside the per-task handling is logged, and the loop goes
                    // back to the stop check.
                    Logger.Instance.Error("OOXMLWaterMark OOXMLWM task error! Exception:\r\n{0}", e.ToString());
                }
            }

            Logger.Instance.Info("OOXMLWaterMark [WaterMarkOperationThread] Thread[{0}] exit!", Thread.CurrentThread.ManagedThreadId);
            // Only threads started with false signal, which matches the count Main gave the
            // countdown event.
            if (false == bStopTCPServer)
                m_cdeventThreads.Signal();
        }

  }
}
