/*
 * xUnit tests drive the program through its real entry point with command-line arguments. They
 * check the console text it prints, the documents it writes and the replies of its TCP service.
 * Each test instance creates its own temporary folder, fills it with copies of the sample files
 * and deletes it in Dispose. Parallel runs are turned off for the assembly because RunMain
 * replaces the process-wide Console.Out and the program keeps static state in OOGlobal. The
 * service test builds frames with the same length and group-id header that TCPServer reads.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using TOfficeOperationCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs OOXMLWaterMark's own Main, as the README starts it, on copies of tests/data.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    readonly string m_dir = Directory.CreateTempSubdirectory("ooxmlwm").FullName;

    public void Dispose() { Directory.Delete(m_dir, true); }

    string Copy(string name)
    {
        string path = Path.Combine(m_dir, name);
        // Samples are read from a data folder next to the test assembly, overwriting any earlier
        // copy.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", name), path, true);
        return path;
    }

    string Write(string name, string text)
    {
        string path = Path.Combine(m_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    static string RunMain(params string[] args)
    {
        // Results are checked through console output, so it is captured here. The previous writer
        // is restored even when Main throws.
        TextWriter old = Console.Out;
        StringWriter sw = new StringWriter();
        Console.SetOut(sw);
        try
        {
            // Main is found by reflection on the assembly that defines OOGlobal. An exception from
            // Main arrives wrapped in TargetInvocationException.
            typeof(OOGlobal).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(old);
        }
        return sw.ToString();
    }

    // Runs one interface of a task XML on the files with -filelist.
    string RunList(string iface, string param, params string[] files)
    {
        // param is inserted raw, so it must already be valid, escaped XML. The param element gets
        // no path attribute.
        string xml = Write("task.xml", $"<OOXMLCall><interface name=\"{iface}\"><param>{param}</param></interface></OOXMLCall>");
        // The list file holds one path per line.
        return RunMain("-xml", xml, "-filelist", Write("files.txt", string.Join("\n", files)));
    }

    [Fact]
    public void RegexIsMatch_TellsMatchFromMismatch()
    {
        Assert.True(ClrFunctions.RegexIsMatch("order-42", @"\d+$"));
        Assert.False(ClrFunctions.RegexIsMatch("order", @"\d+$"));
        Assert.False(ClrFunctions.RegexIsMatch(null, @"\d+$"));     // SQL NULL
    }

    [Theory]
    [InlineData("sample.docx")]
    [InlineData("sample.xls")]
    [InlineData("sample.doc")]
    public void CustomProperties_SetGetDelete(string name)
    {
        string file = Copy(name);
        string props = "<propertys><property name=\"Level\" val=\"Secret\"/><property name=\"Owner\" val=\"Ann\"/></propertys>";
        // The leading space and the 0 match only a success status, because a nonzero status is
        // printed without leading zeros.
        Assert.Contains(" 执行结果 0", RunList("setcustomproperty", props, file));
        string got = RunList("getcustomproperty", "", file);
        Assert.Contains("property name = Level property val =Secret", got);
        Assert.Contains("property name = Owner property val =Ann", got);
        // Only Owner is deleted. The checks that follow prove Level survives and Owner is gone
        // completely.
        RunList("delcustomproperty", "<propertys><property name=\"Owner\" val=\"\"/></propertys>", file);
        got = RunList("getcustomproperty", "", file);
        Assert.Contains("property name = Level property val =Secret", got);
        Assert.DoesNotContain("Owner", got);
    }

    [Fact]
    public void XmlAlone_RunsEachInterfaceOnItsOwnPath()
    {
        string file = Copy("sample.pptx");
        // R&amp;D is escaped in the task XML and is expected back unescaped as R&D in the output.
        string xml = Write("task.xml", $"<OOXMLCall><interface name=\"setcustomproperty\"><param path=\"{file}\"><propertys><property name=\"Dept\" val=\"R&amp;D\"/></propertys></param></interface>"
            + $"<interface name=\"getcustomproperty\"><param path=\"{file}\"/></interface></OOXMLCall>");
        string output = RunMain("-xml", xml);
        Assert.Contains($"setcustomproperty {file} 执行结果 0", output);
        Assert.Contains("property name = Dept property val =R&D", output);
    }

    [Fact]
    public void EmbedFiles_ExtractThenChange()
    {
        string file = Copy("sample.docx"), dir = Path.Combine(m_dir, "embeds"), dst = Path.Combine(m_dir, "out", "changed.docx");
        string xml = Write("task.xml", $"<OOXMLCall><interface name=\"getallembedfile\"><param path=\"{file}\" dirpath=\"{dir}\"/></interface></OOXMLCall>");
        Assert.Contains(" 执行结果 0", RunMain("-xml", xml, "-filelist", Write("files.txt", "")));
        string embedded = Path.Combine(dir, "package.xlsx");
        // The extracted part is written as a file that CheckFileType must recognise as EXCEL.
        Assert.Equal(FileType.EXCEL, OOXMLCoreBase.CheckFileType(embedded, true));

        // Plain text makes the replaced content easy to spot inside the rebuilt package.
        File.WriteAllText(embedded, "changed");
        xml = Write("task.xml", $"<OOXMLCall><interface name=\"changeembedfile\"><param path=\"{file}\" dirpath=\"{dir}\" dstpath=\"{dst}\"/></interface></OOXMLCall>");
        Assert.Contains(" 执行结果 0", RunMain("-xml", xml, "-filelist", Write("files.txt", "")));
        using WordprocessingDocument doc = WordprocessingDocument.Open(dst, false);
        using StreamReader sr = new StreamReader(doc.MainDocumentPart.EmbeddedPackageParts.Single().GetStream());
        // The copy's single embedded package part must now hold exactly the replaced text.
        Assert.Equal("changed", sr.ReadToEnd());
    }

    [Fact]
    public void UnknownFileAndBinaryWatermark_GiveTheirCodes()
    {
        string wm = "<watermarks><watermark name=\"w\" text=\"X\"/></watermarks>";
        Write("notes.txt", "plain text");
        Copy("sample.doc");
        // Expects e8071004 for the unrecognised text file and e8071005 for the .doc file.
        string output = RunList("setwatermark", wm, m_dir);     // a folder in the list is scanned
        Assert.Contains("notes.txt 执行结果 e8071004", output);
        Assert.Contains("sample.doc 执行结果 e8071005", output);
    }

    [Fact]
    public void CommandLine_OptionWithoutValueStopsWithUsage()
    {
        // Covers both an option with no value at all and a port value that is not a number.
        Assert.Contains("usage: OOXMLWaterMark", RunMain("-threads"));
        Assert.Contains("usage: OOXMLWaterMark", RunMain("-port", "x"));
    }

    [Theory]
    [InlineData("sample.docx")]
    [InlineData("sample.xlsx")]
    [InlineData("sample.pptx")]
    [InlineData("sample.xls")]
    public void WaterMarks_SetListReplaceDelete(string name)
    {
        string file = Copy(name), logo = Copy("logo.png");
        // A text watermark and an image watermark are set in one call, and then each of their
        // attributes is checked in the listing.
        string set = "<watermarks><watermark name=\"wm1\" type=\"text\" x=\"72\" y=\"300\" width=\"450\" height=\"100\" fontname=\"Arial\" fontsize=\"48\" color=\"FF0000\" text=\"SECRET\"/>"
            + $"<watermark name=\"logo\" type=\"image\" x=\"72\" y=\"72\" width=\"100\" height=\"100\" image=\"{logo}\"/></watermarks>";
        Assert.Contains(" 执行结果 0", RunList("setwatermark", set, file));
        string list = RunList("getallwatermark", "", file);
        Assert.Contains("watermark name = wm1 type =text", list);
        Assert.Contains("font name = Arial size =48 color = FF0000", list);
        Assert.Contains("t val = SECRET", list);
        Assert.Contains("watermark name = logo type =image", list);
        // Only the logo is at 72,72, because wm1 has y 300, so this line checks the image
        // watermark's position.
        Assert.Contains("coor x = 72 coor y =72", list);

        // Only the name and the new text are given, so wm1 is found by name and its text changes
        // from SECRET to DRAFT.
        RunList("replacewatermark", "<watermarks><watermark name=\"wm1\" text=\"DRAFT\"/></watermarks>", file);
        RunList("delwatermark", "<watermarks><watermark name=\"logo\"/></watermarks>", file);
        list = RunList("getallwatermark", "", file);
        Assert.Contains("t val = DRAFT", list);
        Assert.DoesNotContain("SECRET", list);
        Assert.DoesNotContain("logo", list);
    }

    [Fact]
    public void WaterMarks_ExFillsWorkspaceAndOtherShapesSurviveDelete()
    {
        string file = Copy("sample.pptx");
        // Counts the shape-tree children of the single slide master, reopening the file read-only
        // each time.
        int ShapeCount()
        {
            using PresentationDocument doc = PresentationDocument.Open(file, false);
            return doc.PresentationPart.SlideMasterParts.Single().SlideMaster.CommonSlideData.ShapeTree.ChildElements.Count;
        }
        int before = ShapeCount();
        RunList("setwatermarkex", "<watermarks><watermark name=\"full\" text=\"ALL\"/></watermarks>", file);
        // setwatermarkex was given no position or size, and this checks the sample's workspace
        // size line in the listing.
        Assert.Contains("size width = 793.75 size height =446.5", RunList("getallwatermark", "", file));
        RunList("delwatermark", "<watermarks><watermark name=\"full\"/></watermarks>", file);
        // The same count as before proves that the delete removed the added shape and no other.
        Assert.Equal(before, ShapeCount());
    }

    [Fact]
    public void Log_WritesStartLine()
    {
        // The log is written to a log folder next to the test assembly, not to the temporary
        // folder.
        string log = Path.Combine(AppContext.BaseDirectory, "log", "OOXMLWaterMark.log");
        // An empty OOXMLCall root runs no interfaces but still starts the program with logging on.
        RunMain("-log", "-xml", Write("task.xml", "<OOXMLCall/>"));
        Logger.Stop();
        Assert.Contains("OOXMLWaterMark start!", File.ReadAllText(log));
    }

    static void SendFrame(Socket s, uint groupId, string body)
    {
        byte[] data = Encoding.UTF8.GetBytes(body), frame = new byte[8 + data.Length];
        // The length is the UTF-8 byte count, not the string length, followed by the group id,
        // which matches what TCPServer.ReadThread reads.
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)data.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), groupId);
        data.CopyTo(frame, 8);
        s.Send(frame);
    }

    static (uint, XElement) ReceiveFrame(Socket s)
    {
        byte[] header = new byte[8];
        // The 20-second timeout makes a missing reply fail the test instead of hanging it.
        s.ReceiveTimeout = 20000;
        // Receive may return part of the data, so the header and then the body are read in loops
        // until they are complete.
        for (int got = 0; got < 8; )
            got += s.Receive(header, got, 8 - got, SocketFlags.None);
        byte[] body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header)];
        for (int got = 0; got < body.Length; )
            got += s.Receive(body, got, body.Length - got, SocketFlags.None);
        return (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)), XElement.Parse(Encoding.UTF8.GetString(body)));
    }

    [Fact]
    public async Task Service_AnswersFramedRequestsAndStops()
    {
        string file = Copy("sample.docx");
        // Port 0 makes the OS choose a free port. The probe releases it so the service can bind
        // that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Main blocks while it serves, so it runs on a pool thread and is awaited only after
        // StopOOXMLTask.
        Task main = Task.Run(() => RunMain("-port", port.ToString(), "-threads", "2"));

        using Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // Retries every 100 ms while the service starts. The first 100 failures are caught, and
        // the 101st, after about 10 seconds, fails the test.
        for (int i = 0; !s.Connected; ++i)
        {
            try { s.Connect(IPAddress.Loopback, port); }
            catch (SocketException) when (i < 100) { await Task.Delay(100); }
        }
        // Sent before a valid request. The first reply must carry group 11, which shows the bad
        // frame got no reply and did not close the connection.
        SendFrame(s, 7, "not xml");
        SendFrame(s, 11, $"<OOXMLCall><interface name=\"setcustomproperty\"><param path=\"{file}\"><propertys><property name=\"Level\" val=\"Secret\"/></propertys></param></interface></OOXMLCall>");
        (uint id, XElement result) = ReceiveFrame(s);
        Assert.Equal(11u, id);
        Assert.Equal("0", (string)result.Element("interface").Attribute("result"));
        SendFrame(s, 12, $"<OOXMLCall><interface name=\"getcustomproperty\"><param path=\"{file}\"/></interface></OOXMLCall>");
        (id, result) = ReceiveFrame(s);
        Assert.Equal(12u, id);
        // The root's groupid attribute must match the id in the frame header.
        Assert.Equal("12", (string)result.Attribute("groupid"));
        Assert.Equal("Secret", (string)result.Descendants("property").Single(p => (string)p.Attribute("name") == "Level").Attribute("val"));

        // StopOOXMLTask must make Main return, and the wait fails the test if that takes more than
        // 10 seconds.
        OOGlobal.StopOOXMLTask();
        await main.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
