/*
 * Runs the exporter's Main end to end against hand-made projects. WriteProject lays out a blank
 * project file and a DATABASE folder of parenthesised text files under a fresh temporary
 * directory. Export runs Main with that project and an output path and loads the XML root, and the
 * small lookups pick elements out of the export namespace. Each test gets its own directory from
 * the constructor, and Dispose removes it again. The tokeniser test calls LispUtil.TokeniseLine
 * directly, with a StreamReader that supplies the lines a quoted string runs on into.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;
using ZENMEREX.Tools.N6Exporter;

namespace ZENMEREX.Tests
{
  // N6Exporter reads its DATABASE files through backslash paths: run with MONO_IOMAP=all.
  public class N6ExporterTests : IDisposable
  {
    /// <summary>
    /// Every element lookup below prefixes its name with this namespace, so an element written
    /// outside it would not be found.
    /// </summary>
    private static readonly XNamespace Ns = "http://zenmerex.com.au/NV2_N6_ExportSchema";
    /// <summary>
    /// Expected text and offsets are built from NL because the exported line ends use it: with a
    /// one-character newline 4 + 2 * NL.Length is 6, and with a two-character newline it is 8.
    /// </summary>
    private static readonly string NL = Environment.NewLine;
    /// <summary>
    /// A GUID in "N" form gives each test instance its own folder, so files written by one test
    /// never reach another.
    /// </summary>
    private readonly string myDir = Path.Combine(Path.GetTempPath(), "n6test-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Index records for the first test: Age and Young both name memo m1, which yields the two
    /// links to D6. Age codes Interview and the missing "&lt;Ghost&gt;" document, which yields
    /// export error 9. Loose sits under Free Nodes and is exported with type Free.
    /// </summary>
    private const string INDEXSYS =
      "header\n" +
      "(0 \"Root\" NIL NIL (0 . 0) NIL 3)\n" +
      "(1 \"Age\" \"Age desc\" \"m1\" (3600 . 7200) ((\"Interview\" (2 . 2)) (\"<Ghost>\" (1 . 1))) 1)\n" +
      "(1 \"Young\" NIL \"m1\" (3600 . 7200) NIL 0)\n" +
      "(1 \"Place\" NIL NIL (0 . 0) NIL 0)\n" +
      "(0 \"Special\" NIL NIL (0 . 0) NIL 5)\n" +
      "(0 \"!Working Node!\" NIL NIL (0 . 0) NIL 0)\n" +
      "(0 \"Free Nodes\" NIL NIL (0 . 0) NIL 1)\n" +
      "(1 \"Loose\" NIL NIL (0 . 0) ((\"Notes\" (1 . 2))) 0)\n" +
      "(0 \"Matrix\" NIL NIL (0 . 0) NIL 0)\n" +
      "(0 \"MatrixTree\" NIL NIL (0 . 0) NIL 0)\n";

    public N6ExporterTests()
    {
      Directory.CreateDirectory(myDir);
    }

    public void Dispose()
    {
      // Guarded because Directory.Delete throws when the folder is gone; the recursive flag also
      // removes the DATABASE tree and out.xml.
      if (Directory.Exists(myDir))
      {
        Directory.Delete(myDir, true);
      }
    }

    // Writes the project file and the DATABASE files given as name/content pairs.
    private string WriteProject(params string[] aFiles)
    {
      Directory.CreateDirectory(Path.Combine(myDir, "DATABASE"));
      // aFiles alternates path and content, so the loop steps by two and an odd count would index
      // past the end.
      for (int i = 0; i < aFiles.Length; i += 2)
      {
        string path = Path.Combine(myDir, "DATABASE", aFiles[i]);
        // Paths may name a subfolder, as DOCFILES/d1 does, so each file's folder is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, aFiles[i + 1]);
      }
      string project = Path.Combine(myDir, "Study.prj");
      // The project file is written empty; the tests put everything the exporter reads in the
      // DATABASE folder beside it.
      File.WriteAllText(project, "");
      return project;
    }

    private XElement Export(string aProject, out int aReturnCode)
    {
      // Each export overwrites the same out.xml, so a test that exports twice sees only the latest
      // result.
      string output = Path.Combine(myDir, "out.xml");
      // Main's return code is handed back separately; XDocument.Load throws if Main wrote no file.
      aReturnCode = N6Exporter.Main(new[] { aProject, output });
      return XDocument.Load(output).Root;
    }

    private static string[] Values(XElement anElement, string aChild)
    {
      return anElement.Descendants(Ns + aChild).Select(e => e.Value).ToArray();
    }

    private static XElement Document(XElement aRoot, string anID)
    {
      // Single throws when no document or more than one has that docID, so each lookup also checks
      // that IDs are unique.
      return aRoot.Elements(Ns + "document").Single(d => (string)d.Attribute("docID") == anID);
    }

    private static XElement Node(XElement aRoot, string aTitle)
    {
      return aRoot.Elements(Ns + "node").Single(n => n.Element(Ns + "title").Value == aTitle);
    }

    [Fact]
    public void ExportsDocumentsMemosNodesCodingsLinksAndErrors()
    {
      string project = WriteProject(
        "DOCSYS", "\n5\n()\n(\"Interview\" 1 3 (1) (3329204400 . 7200) \"d1\")\n" +
                  "(\"Notes\" 0 2 NIL (3600 . 7200) \"d2\")\n(\"Tom's\" 1 1 NIL (0 . 0) \"d3\")\n",
        "DOCFACTS/d1", "\n((10 . 2) (40 . 3) (50 . 1))\n",
        "DOCFILES/d1", "Desc line 1\nDesc line 2\nab\n\ncd\nef\n",
        "DOCFACTS/d2", "\n((0 . 0))\n",
        "DOCFILES/d2", "",
        "DOCMEMS/d1", "Memo line\n",
        "NODEMEMS/m1", "Shared memo\n",
        "INDEXSYS", INDEXSYS);

      // London keeps summer time, which 1900 did not have: 2005-07-01 11:00 UTC is 12:00 there.
      int rc;
      XElement root;
      // The creation time depends on the local zone, so TZ is switched and the cached zone cleared
      // so TimeZoneInfo sees the change. The finally puts the old value back, where null removes
      // the variable, for the tests that follow.
      string zone = Environment.GetEnvironmentVariable("TZ");
      Environment.SetEnvironmentVariable("TZ", "Europe/London");
      TimeZoneInfo.ClearCachedData();
      try
      {
        root = Export(project, out rc);
      }
      finally
      {
        Environment.SetEnvironmentVariable("TZ", zone);
        TimeZoneInfo.ClearCachedData();
      }

      Assert.Equal(0, rc);
      XElement stats = root.Element(Ns + "statistics");
      // The statistics children are compared in order, so adding or reordering a counter changes
      // this assert.
      Assert.Equal(new[] { "0", "5", "0", "7", "0", "3" }, stats.Elements().Select(e => e.Value).ToArray());

      XElement interview = Document(root, "d1");
      Assert.Equal("Desc line 1" + NL + "Desc line 2" + NL, interview.Element(Ns + "description").Value);
      Assert.Equal("2005-07-01T12:00:00", interview.Element(Ns + "creationDate").Value);
      Assert.Equal(new[] { "Heading1", "Normal" }, Values(interview, "style"));
      // Two paragraphs: the first spans 0 to 4 + 2 * NL.Length, and the second starts right after
      // it with length 2 + NL.Length.
      Assert.Equal(new[] { "0", (4 + 2 * NL.Length).ToString() }, Values(interview, "start"));
      Assert.Equal(new[] { (4 + 2 * NL.Length).ToString(), (2 + NL.Length).ToString() }, Values(interview, "length"));

      XElement notes = Document(root, "d2");
      // d2's file is empty, so the expected contents are generated Text Unit lines, two of them,
      // as its DOCSYS record lists 2.
      Assert.Equal("Text Unit 1" + NL + "Text Unit 2" + NL, notes.Element(Ns + "contents").Value);
      Assert.Equal(2, notes.Descendants(Ns + "paragraph").Count());

      // Memos get IDs D5 and D6 after the documents, and the document memo is titled after its
      // document.
      XElement docMemo = Document(root, "D5");
      Assert.Equal("true", (string)docMemo.Attribute("isMemo"));
      Assert.Equal("'Interview' Memo", docMemo.Element(Ns + "title").Value);
      XElement nodeMemo = Document(root, "D6");
      Assert.Equal("Shared memo" + NL, nodeMemo.Element(Ns + "contents").Value);
      // Each link is flattened to its child values joined with '>' and then sorted, because the
      // order links are exported in is not asserted.
      string[] links = root.Elements(Ns + "link").Select(l => string.Join(">", l.Elements().Select(e => e.Value))).ToArray();
      Assert.Equal(new[] { "d1>D5", "N1>D6", "N2>D6" }, links.OrderBy(l => l).ToArray());

      Assert.Equal("N1", (string)Node(root, "Age").Attribute("nodeID"));
      Assert.Equal("Tree", (string)Node(root, "Age").Attribute("type"));
      Assert.Equal("N1", Node(root, "Young").Element(Ns + "parent").Value);
      Assert.Equal("Free", (string)Node(root, "Loose").Attribute("type"));
      // Age's single coding points at d1 with the same start and length as d1's second paragraph.
      XElement code = Node(root, "Age").Descendants(Ns + "code").Single();
      Assert.Equal(new[] { "d1", (4 + 2 * NL.Length).ToString(), (2 + NL.Length).ToString() },
        code.Elements().Select(e => e.Value).ToArray());

      // Each error's children are joined with '|': the code, then the names involved, then the
      // message. Tom's has no DOCFILES entry, and <Ghost> matches no document title.
      string[] errors = root.Elements(Ns + "exportError").Select(e => string.Join("|", e.Elements().Select(c => c.Value))).ToArray();
      Assert.Equal(new[] {
        "6|Tom's|The content of Document 'Tom's' could not be read",
        "9|<Ghost>|Age|Unknown Document '<Ghost>' coding node 'Age' ignored" }, errors);
    }

    [Fact]
    public void ReportsErrorsForBadArgumentsProjectsAndOutput()
    {
      int rc;
      // With one argument Main returns 1, so Export is not used here.
      Assert.Equal(1, N6Exporter.Main(new[] { "only one" }));

      // A missing project still yields an output document, with error code 1 in it.
      XElement missing = Export(Path.Combine(myDir, "none.prj"), out rc);
      Assert.Equal("1", missing.Element(Ns + "exportError").Element(Ns + "code").Value);

      // Without the blank first line this DOCSYS gives error code 3. The returned path is reused
      // below, where the second WriteProject overwrites DOCSYS in place.
      string project = WriteProject("DOCSYS", "not blank\n5\n");
      XElement invalid = Export(project, out rc);
      Assert.Equal("3", invalid.Element(Ns + "exportError").Element(Ns + "code").Value);

      // An output path in a folder that doesn't exist makes Main return 2.
      Assert.Equal(2, N6Exporter.Main(new[] { project, Path.Combine(myDir, "no-folder", "out.xml") }));

      // Titles A and a differ only in case: the export still returns 0 but reports error 5, naming
      // the later title.
      WriteProject("DOCSYS", "\n5\n()\n(\"A\" 1 1 NIL (0 . 0) \"d1\")\n(\"a\" 1 1 NIL (0 . 0) \"d2\")\n");
      XElement error = Export(project, out rc).Element(Ns + "exportError");
      Assert.Equal(0, rc);
      Assert.Equal("5", error.Element(Ns + "code").Value);
      Assert.Contains("'a'", error.Element(Ns + "message").Value);
    }

    [Fact]
    public void TokeniserReadsStringsNumbersNilAndComments()
    {
      // Holds two more lines, an empty one and rest" 7), which TokeniseLine reads because the
      // quoted string is still open at the end of the given line.
      StreamReader reader = new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes("\nrest\" 7)\n")));
      Queue tokens = LispUtil.TokeniseLine(reader, "(\"say \\\"hi\\\"\" NIL 42 \"runs");
      // Shows the token types: brackets come back as chars, NIL as null and numbers as long. A
      // string spanning lines is joined with NL, and the empty line gives the second NL.
      Assert.Equal(new object[] { '(', "say \"hi\"", null, 42L, "runs" + NL + NL + "rest", 7L, ')' }, tokens.ToArray());
      // A colon outside a string makes the line yield no tokens at all, not even the ones before
      // it.
      Assert.Empty(LispUtil.TokeniseLine(reader, "(1 \"a\" : a comment"));
      // Doubled backslashes inside a string come out single.
      Assert.Equal(new object[] { "C:\\Data\\", 7L }, LispUtil.TokeniseLine(reader, "\"C:\\\\Data\\\\\" 7").ToArray());
    }
  }
}
