/*
 * Bridges a native frame DLL into the task queue. Start loads the DLL, calls the named export with
 * the argument text, thread count and m_onRequest, and keeps the reply function it returns. Each
 * request the frame delivers becomes a TaskData on OOGlobal.Tasks tagged with its id, and
 * NotifyReply later sends the answer back under that id. Stop clears the reply function before
 * freeing the module, so IsStart turns false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TOfficeOperationCore
{
    // Windows only (Main starts it there): requests come from a frame DLL. Its export is called as
    // IntPtr export(wchar_t* args, uint threadCount, RequestCallback onRequest) and returns the
    // frame's reply function, void reply(uint id, byte* data, int length); zero means it failed.
    public class OCPFrameServer
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr StartFrame([MarshalAs(UnmanagedType.LPWStr)] string args, uint threadCount, RequestCallback onRequest);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void RequestCallback(uint id, IntPtr data, int length);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void ReplyFunc(uint id, byte[] data, int length);

        readonly string m_dllPath, m_exportName, m_exportArgs;
        readonly uint m_threadCount;
        readonly RequestCallback m_onRequest;     // kept alive while the frame may call it
        IntPtr m_module;
        /// <summary>
        /// volatile so that a value written by Start or Stop is seen at once by NotifyReply on any
        /// thread; null means not started or stopped.
        /// </summary>
        volatile ReplyFunc m_reply;

        public OCPFrameServer(string dllPath, string exportName, string exportArgs, uint threadCount)
        {
            m_dllPath = dllPath;
            m_exportName = exportName;
            m_exportArgs = exportArgs;
            m_threadCount = threadCount;
            m_onRequest = OnRequest;
        }

        public bool Start()
        {
            try
            {
                m_module = NativeLibrary.Load(m_dllPath);
                StartFrame start = Marshal.GetDelegateForFunctionPointer<StartFrame>(NativeLibrary.GetExport(m_module, m_exportName));
                // A zero return leaves m_reply null, so Start returns false; the module stays
                // loaded until Stop.
                IntPtr reply = start(m_exportArgs, m_threadCount, m_onRequest);
                if (reply != IntPtr.Zero)
                    m_reply = Marshal.GetDelegateForFunctionPointer<ReplyFunc>(reply);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("OCPFrameServer can't start {0}: {1}", m_dllPath, e.Message);
            }
            return IsStart();
        }

        public bool IsStart() { return m_reply != null; }

        public void Stop()
        {
            m_reply = null;
            if (m_module != IntPtr.Zero)
                NativeLibrary.Free(m_module);
            m_module = IntPtr.Zero;
        }

        void OnRequest(uint id, IntPtr data, int length)
        {
            // Copies length bytes out of the frame's buffer into a managed array; the id goes in
            // as both Source and GroupID.
            byte[] body = new byte[length];
            Marshal.Copy(data, body, 0, length);
            OOGlobal.Tasks.Add(new TaskData { Source = id, SourceType = TaskSourceType.OCPFrame, GroupID = id, Data = new MemoryStream(body) });
        }

        public void NotifyReply(uint id, ref byte[] body)
        {
            // m_reply is read once through ?., so a reply after Stop or after a failed Start is
            // dropped rather than throwing.
            m_reply?.Invoke(id, body, body.Length);
        }
    }
}
