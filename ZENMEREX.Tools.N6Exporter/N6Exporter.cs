/*
 * Converts a project's DATABASE files into one indented XML export and returns an exit code. Main
 * creates the exporter, Init reserves a spare file and opens the writer, and Export then makes two
 * passes. First the ValidateAndCount methods check the DOCSYS and INDEXSYS layouts and total the
 * documents, nodes and memos for the statistics. Then the Export methods reread those files and
 * write documents with their memos, node memos, nodes, links and collected errors, in that order.
 * Later steps read tables that earlier ones fill, and the recursive node readers share the
 * INDEXSYS reader myNodeSR. Any exception during output replaces the file with one error element.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Xml;

namespace ZENMEREX.Tools.N6Exporter
{

    /// <summary>
    /// Exports an N6 project database to the XML export format
    /// </summary>
    public class N6Exporter
    {
        #region Constants

        /// <summary>
        /// These paths are appended to the folder that holds the project file, so each starts with
        /// a backslash. The three folder paths also end with one, because a document or memo ID is
        /// appended to them directly.
        /// </summary>
        private const string DOCSYS_FILE = @"\DATABASE\DOCSYS";
		private const string INDEXSYS_FILE = @"\DATABASE\INDEXSYS";
        private const string DOCFILES_FOLDER = @"\DATABASE\DOCFILES\";
        private const string DOCFACTS_FOLDER = @"\DATABASE\DOCFACTS\";
        private const string DOCMEMS_FOLDER = @"\DATABASE\DOCMEMS\";
        private const string NODEMEMS_FOLDER = @"\DATABASE\NODEMEMS\";
		private const string NUDIST_NO_DESCRIPTION = @"* No Description";
        /// <summary>
        /// Title format for memo documents, where {0} is the document or node name; for example, a
        /// node named Age gives 'Age' Memo.
        /// </summary>
        private const string MEMO_NAME_FORMAT = @"'{0}' Memo";
        private const string DOC_MEMO_DESC_FORMAT = @"Memo for Document: '{0}'";
        private const string NODE_MEMO_DESC_FORMAT = @"Memo for Node: '{0}'";

        // Output styles
        private const string DATE_OUTPUT_STYLE = "s";   // Sortable date/time pattern
        private const string TRUE_VALUE = "true";
        private const string FALSE_VALUE = "false";
        private const string ZERO_VALUE = "0";

        // Error Messages
        private const string ERROR_MESSAGE_NO_PROJECT = "The specified project file was not found";
        private const string ERROR_MESSAGE_PROJECT_INVALID = "The specified project could not be read";
        private const string ERROR_MESSAGE_MISSING_DOCUMENT_CONTENT = "The content of Document '{0}' could not be read";
        private const string ERROR_MESSAGE_UNKNOWN_CODE_DOCUMENT = "Unknown Document '{0}' coding node '{1}' ignored";
        private const string ERROR_MESSAGE_EXTRA_SPECIAL_NODES = "Extra nodes in special node tree ignored";
		private const string ERROR_MESSAGE_OUT_OF_DISK_SPACE = "Out of Disk Space";

		// Dummy output file achieves expected error messages even if out of disk space
		private const int LAST_NORMAL_ASCII_CHAR = 127;
		/// <summary>
		/// The spare file's path is the output path plus this extension, so out.xml gives
		/// out.xml.tmp.
		/// </summary>
		private const string DUMMY_FILE_EXTENSION = ".tmp";
		/// <summary>
		/// Number of spaces written to the spare file, and also the free-space threshold in bytes
		/// that is checked before writing it and again after a failed export.
		/// </summary>
		private const int DUMMY_FILE_SIZE = 16384;

        // XML Tags
        #region XML Tags

        //  Root Node
        private const string XML_TAG_PROJECT = @"project";
        private const string XML_TAG_NAME_SPACE = @"http://zenmerex.com.au/NV2_N6_ExportSchema";

        // Properties Element
        private const string XML_TAG_PROPERTIES = @"properties";

        // Document Element
        private const string XML_TAG_DOCUMENT = @"document";

        // Document properties
        private const string XML_TAG_DOC_ID = @"docID";
        private const string XML_TAG_IS_RTF = @"isRTF";
        private const string XML_TAG_IS_MEMO = @"isMemo";
        private const string XML_TAG_TITLE = @"title";
        private const string XML_TAG_DESCRIPTION = @"description";
        private const string XML_TAG_CREATION_DATE = @"creationDate";
        private const string XML_TAG_MODIFICATION_DATE = @"modificationDate";
        private const string XML_TAG_DOCUMENT_SOURCE = @"sourceDocument";

        // Components
        private const string XML_TAG_CONTENTS = @"contents";
        private const string XML_TAG_COMPONENTS = @"components";
        private const string XML_TAG_PARAGRAPH = @"paragraph";

        // Paragraph fragments
        private const string XML_TAG_STYLE = @"style";
        private const string XML_TAG_START = @"start";
        private const string XML_TAG_LENGTH = @"length";

        // Node Element
        private const string XML_TAG_NODE = @"node";

        // Node properties
        private const string XML_TAG_NODE_ID = @"nodeID";
        private const string XML_TAG_NODE_TYPE = @"type";
        private const string XML_TAG_CODING = @"coding";
        private const string XML_TAG_CODE = @"code";
        private const string XML_TAG_PARENT = @"parent";

        // Link Element
        private const string XML_TAG_LINK = @"link";

        // Link properties
        private const string XML_TAG_SOURCE_DOC = @"sourceDoc";
        private const string XML_TAG_SOURCE_NODE = @"sourceNode";
        private const string XML_TAG_DESTINATION_DOC = @"destinationDoc";

        // Statistics Element
        private const string XML_TAG_STATISTICS = @"statistics";

        // Statistics element fragments
        private const string XML_TAG_DOCUMENTS = @"documents";
        private const string XML_TAG_NODES = @"nodes";
        
        // These values are for Metafiles which are not discussed in the NVivo
        // 6 export format
        private const string XML_TAG_ATTRIBUTES = @"attributes";
        /// <summary>
        /// This statistic, like attributes and nodeSets, is always written as zero by
        /// ExportStatistics.
        /// </summary>
        private const string XML_TAG_DOCUMENT_SETS = @"documentSets";
        private const string XML_TAG_NODE_SETS = @"nodeSets";
       
        // Number of memo links
        private const string XML_TAG_LINKS = @"links";
        
        // Error Element
        private const string XML_TAG_ERROR = @"exportError";

        // Error Element fragments
        private const string XML_TAG_ERROR_CODE = @"code";
        private const string XML_TAG_ERROR_ITEM_1 = @"item1";
        private const string XML_TAG_ERROR_ITEM_2 = @"item2";
        private const string XML_TAG_ERROR_MESSAGE = @"message";

        #endregion

        // XML Values
        private const string XML_VALUE_HEADING1 = @"Heading1"; 
        private const string XML_VALUE_NORMAL = @"Normal";
        private const string XML_VALUE_TREE_NODE = @"Tree";
        private const string XML_VALUE_FREE_NODE = @"Free";
        private const string XML_VALUE_CASE_NODE = @"Case";
        private const string XML_VALUE_MATRIX_NODE = @"Matrix";
        private const string XML_VALUE_MATRIX_CHILD_NODE = @"MatrixChild";
         
        // Return Codes
        private const Int32 RETURN_CODE_SUCCESS = 0;
        /// <summary>
        /// Main returns these as the process exit code; Export itself only ever returns the success
        /// code or the invalid output file code.
        /// </summary>
        private const Int32 RETURN_CODE_INVALID_ARGS = 1;
        private const Int32 RETURN_CODE_INVALID_OUTPUT_FILE = 2;

        // Export Error Codes
        private const Int32 ERROR_CODE_NO_PROJECT_FILE = 1;
        /// <summary>
        /// Codes written into an exportError element, either as the single error that replaces the
        /// output or as one of the entries collected in myErrorMessages.
        /// </summary>
        private const Int32 ERROR_CODE_PROJECT_INVALID = 3;
        private const Int32 ERROR_CODE_UNEXPECTED_EXCEPTION = 5;
        private const Int32 ERROR_CODE_OUT_OF_DISK_SPACE = 10;
        private const Int32 ERROR_CODE_MISSING_DOCUMENT_CONTENT = 6;
        private const Int32 ERROR_CODE_UNKNOWN_CODE_DOCUMENT = 9;

        #endregion

        #region Local Variables

        /// <summary>
        /// Project file path from the first argument; only its folder and whether it exists are
        /// used.
        /// </summary>
        private string myProjectFilename;
        /// <summary>
        /// Folder holding the project file. It is null when Path.GetDirectoryName threw or returned
        /// null, and Export then reports a missing project.
        /// </summary>
        private string mySourceFolder;
        /// <summary>
        /// Output path from the second argument; its first character is taken as a drive letter
        /// whenever free space is checked.
        /// </summary>
        private string myOutputFilename;
		
		// Dummy output file achieves expected error messages even if out of disk space
		private string myDummyOutputFilename;
        /// <summary>
        /// Created by InitializeXmlTextWriter with indenting and the system default ANSI encoding,
        /// and recreated over the same path after an export failure.
        /// </summary>
        private XmlTextWriter myXmlTextWriter;

        /// <summary>
        /// Reader over INDEXSYS that the recursive node methods and GetNumChildNodes share.
        /// ValidateAndCountNodesys, ExportNodeMemos and ExportNodes each open a fresh reader and
        /// assign it here before reading any node.
        /// </summary>
        private StreamReader myNodeSR;

        /// <summary>
        /// Documents, document memos and distinct node memo files, as counted during validation for
        /// the statistics element.
        /// </summary>
        private int myDocumentCount;
        /// <summary>
        /// Document memo files plus every node whose memo file exists, counting repeats of a shared
        /// memo; this total is written as the links statistic.
        /// </summary>
        private int myMemoCount;
		/// <summary>
		/// Non-empty node lines only; the root, special-root and Free Nodes header lines are read
		/// separately and never counted.
		/// </summary>
		private int myNodeCount;

        /// <summary>
        /// Overwritten from the second DOCSYS line, then incremented by GetNewDocID for each memo
        /// document created.
        /// </summary>
        private int myNextDocNum = 1;
        /// <summary>
        /// Counter for the generated node IDs N1, N2 and so on, incremented once per exported node
        /// in reading order.
        /// </summary>
        private int myNextNodeNum = 1;

        /// <summary>
        /// Maps a lowercased document name to the ArrayList of cumulative character offsets built
        /// by ExportDocument; ExportNode uses it to turn text unit ranges into character ranges.
        /// </summary>
        private Hashtable myDocOffsets = new Hashtable();
        /// <summary>
        /// Maps a lowercased document name to its DOCSYS ID and is filled by ExportDocument before
        /// any node is exported. A repeated name makes Hashtable.Add throw.
        /// </summary>
        private Hashtable myDocIDMap = new Hashtable();
        /// <summary>
        /// Maps a DOCSYS document ID to the generated ID of its memo document; ExportLinks writes
        /// each pair as a link.
        /// </summary>
        private Hashtable myDocMemoLinks = new Hashtable();

        /// <summary>
        /// Memo file names already counted during validation, so that a memo shared by several
        /// nodes adds only one document.
        /// </summary>
        private ArrayList myNodeMemoIDList = new ArrayList();
		/// <summary>
		/// Maps a memo file name to the generated ID of the memo document written for it;
		/// ExportNodeMemo fills it and ExportNode reads it.
		/// </summary>
		private Hashtable myNodeMemoToDocMap = new Hashtable();
        /// <summary>
        /// Maps a generated node ID to a memo document ID; each pair is written as a sourceNode
        /// link.
        /// </summary>
        private Hashtable myNodeMemoLinks = new Hashtable();

        /// <summary>
        /// Each entry is an ArrayList of four items: error code, first item, second item or null,
        /// and message text. Export writes them after the links.
        /// </summary>
        private ArrayList myErrorMessages = new ArrayList();
		
        #endregion

        #region Methods

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		/// <param name="args">Specified project file path and output file path.</param>
		/// <returns>0 on success, 1 if incorrect args, 2 if unable to create or write to output file.</returns>
		[STAThread]
		public static Int32 Main(String[] args)
		{
			// If valid command line arguments provided
			// then invoke the exporter, otherwise
			// return the invalid arguments code
			if (args.Length == 2)
			{
				// The constructor only stores the paths; nothing is read or written until Init.
				N6Exporter theExporter = new N6Exporter(args[0], args[1]);

                // If creation of an XML writer failed, then
                // return the invalid output file code
                if (!theExporter.Init())
                {
                    // Init fails when the drive has fewer than DUMMY_FILE_SIZE bytes free, when
                    // the spare file cannot be written, or when the output file cannot be created.
                    return RETURN_CODE_INVALID_OUTPUT_FILE;
                }

                // Export returns success even when the output holds an error element; only a
                // failure while writing that error gives the invalid output file code.
                return theExporter.Export();
			}
			else
			{
				return RETURN_CODE_INVALID_ARGS;
			}
		}

        /// <summary>
        /// Creates the N6 exporter
        /// </summary>
        /// <param name="projectFilename">The filename of the project to be exported.</param>
        /// <param name="outputFilename">The filename of the output file.</param>
        private N6Exporter(string projectFilename, string outputFilename)
        {
            // Retrieve the filenames and folders
            this.myProjectFilename = projectFilename;
            this.myOutputFilename = outputFilename;

            try
            {
                // GetDirectoryName throws for paths containing invalid characters, and the folder
                // then stays null. For C:\Proj\Project the folder is C:\Proj, so DATABASE files
                // are looked for under C:\Proj\DATABASE.
                this.mySourceFolder = Path.GetDirectoryName(myProjectFilename);
            }
            catch
            {
                // Path has invalid characters
            }
        }

        /// <summary>
        /// Creates the XML Text Writer and ensures that there is space for the output file
        /// </summary>
        private Boolean Init()
        {
			try
			{
				// Create the dummy output file so we're guaranteed to be able to output the errors even
				// if there's no disk space
				if (!this.CreateDummyOutputFile())
				{
					return false;
				}

				// Create the xml output to the project file
                if (!this.InitializeXmlTextWriter())
                {
                    this.DeleteDummyOutputFile();
                    return false;
                }
			}
            catch
            {
                // Any exception, such as a path that cannot be written, counts as failure, and
                // Main then returns the invalid output file code.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Initialize the Xml text writer
        /// </summary>
        /// <returns>True if initialization OK, false if unable to create Xml text writer</returns>
        private Boolean InitializeXmlTextWriter()
        {
            try
            {
                // Creating the writer creates or truncates the output file at once, so an unusable
                // path fails here before any source file is read. Because EncodeForXml turns every
                // character from 127 upward into a numeric reference, the raw text it produces
                // needs only ASCII.
                this.myXmlTextWriter = new XmlTextWriter(myOutputFilename, Encoding.Default);
                this.myXmlTextWriter.Formatting = Formatting.Indented;

                return true;
            }
            catch
            {
                return false;
            }
        }

		/// <summary>
		/// If docsys exists, then validates it for export and counts up the number of
		/// documents and memos to determine the dimensions of the output file
		/// </summary>
		/// <returns>True if the docsys file is valid</returns>
		private Boolean ValidateAndCountDocsys()
		{
			// Expects a blank line, the next document number, one skipped line, and then one
			// document entry per line until end of file. The reader is opened outside the try, so
			// a file that cannot be opened throws to Export instead of returning false.
			using(StreamReader theDocSysSR = new StreamReader(this.mySourceFolder + DOCSYS_FILE, Encoding.Default))
			{
				String theLine = null;
				String theDocNumString = null;

				try
				{
					// Initial Blank Line
					theLine = theDocSysSR.ReadLine();
                    // Only an empty first line passes; a null line at end of file is rejected too.
                    if (theLine == null ||
                        theLine != String.Empty)
                    {
                        throw new Exception("Invalid doc sys - missing initial blank line");
                    }
					
					// Next Doc Number Line
					theDocNumString = theDocSysSR.ReadLine();
					// Convert.ToInt32 throws on text that is not an integer, which fails
					// validation; ExportDocuments reads this line again for itself.
					this.myNextDocNum = Convert.ToInt32(theDocNumString);

                    // Free File System Line
                    theDocSysSR.ReadLine();

					// Document Lines
					while((theLine = theDocSysSR.ReadLine()) != null)
					{
						// Each entry is checked and counted; the first bad entry throws and ends
						// validation with false.
						ValidateAndCountDocLine(theDocSysSR, theLine);
					}

					return true;
				}
				catch
				{
					return false;
				}
			}		
		}

        /// <summary>
        /// Validates a line in the doc sys file, and counts up documents and memos
        /// </summary>
        /// <param name="aSR">The Stream reader accessing the docsys file</param>
        /// <param name="aLine">The line being validated</param>
        private void ValidateAndCountDocLine(StreamReader aSR, String aLine)
        {
            // The type checks below show what the queue holds: Char items for brackets and the '.'
            // separator, String items for names and IDs, Int64 numbers, and null for an empty
            // slot. The expected entry is: ( name type units sections ( created . modified )
            // docID. The sections slot is either null or a bracketed list of Int64 numbers.
            Queue theLineElements = LispUtil.TokeniseLine(aSR, aLine);
            Object theValue = null;

            // The document is counted before the checks; if a check throws, the whole validation
            // fails and the count is never used.
            myDocumentCount++;

            // Open bracket of doc data
            theValue = theLineElements.Dequeue();
            // An empty queue makes Dequeue throw InvalidOperationException, which also fails
            // validation.
            if (theValue.GetType() != typeof(Char) ||
                ((Char)theValue) != '(')
            {
                throw new Exception("Invalid doc line - no open bracket");
            }

            // Doc Name
            theValue = theLineElements.Dequeue();
            if (theValue.GetType() != typeof(String))
            {
                throw new Exception("Invalid doc line - invalid doc name");
            }

            // Doc Type
            theValue = theLineElements.Dequeue();
            try
            {
                // Only convertibility is tested; a null value converts to zero and passes.
                Convert.ToInt32(theValue);
            }
            catch
            {
                throw new Exception("Invalid doc line - invalid doc type");
            }

            // Text Units
            theValue = theLineElements.Dequeue();
            try
            {
                Convert.ToInt32(theValue);
            }
            catch
            {
                throw new Exception("Invalid doc line - invalid text units");
            }
			
			// Doc Sections
			theValue = theLineElements.Dequeue();
			// A null sections slot means the document has no sections; any other value must open a
			// bracketed list.
			if (theValue != null)
			{
				if (theValue.GetType() == typeof(Char) &&
					((Char)theValue) == '(')
				{
					theValue = theLineElements.Dequeue();
					// Each Int64 must also fit in Int32; Convert.ToInt32 throws OverflowException
					// for a value such as 3000000000.
					while (theValue.GetType() == typeof(Int64))
					{
						// Try converting the item in the LispList to an int, which should
						// be a section starting point
						try
						{
							Convert.ToInt32(theValue);
						}
						catch
						{
							throw new Exception("Invalid doc line - invalid section number");
						}

						theValue = theLineElements.Dequeue();
					}

					// Check that the last section was closed
					if (theValue.GetType() != typeof(Char) ||
						((Char)theValue) != ')')
					{
						throw new Exception("Invalid doc line - invalid section end");
					}
				}
				else
				{
					throw new Exception("Invalid doc line - invalid doc sections");
				}
            }
			
			// Creation Date
			theValue = theLineElements.Dequeue();
            // The date group is ( creation . modification ), two Int64 stamps that ExportDocument
            // later passes to LispUtil.ConvertLispUTC.
            if (theValue.GetType() != typeof(Char) ||
                ((Char)theValue) != '(')
			{
                throw new Exception("Invalid doc line - invalid date open");
            }

            theValue = theLineElements.Dequeue();
            if (theValue.GetType() != typeof(Int64))
            {
                throw new Exception("Invalid doc line - invalid creation date");
            }
            // The converted value is discarded here; if ConvertLispUTC throws for a stamp,
            // validation fails now rather than during output.
            LispUtil.ConvertLispUTC((Int64)theValue);

            theValue = theLineElements.Dequeue();
            if (theValue.GetType() != typeof(Char) ||
                ((Char)theValue) != '.')
            {
                throw new Exception("Invalid doc line - invalid date");
            }

            theValue = theLineElements.Dequeue();
            // This second stamp is the one ExportDocument uses as the modification date.
            if (theValue.GetType() != typeof(Int64))
            {
                throw new Exception("Invalid doc line - invalid creation date");
            }
            LispUtil.ConvertLispUTC((Int64)theValue);

            theValue = theLineElements.Dequeue();
            if (theValue.GetType() != typeof(Char) ||
                ((Char)theValue) != ')')
            {
                throw new Exception("Invalid doc line - invalid date close");
            }
			
			// Doc ID
            theValue = theLineElements.Dequeue();
            if (theValue.GetType() != typeof(String))
            {
                throw new Exception("Invalid doc line - invalid doc ID");
            }
			// This ID names the content, facts and memo files under DOCFILES, DOCFACTS and
			// DOCMEMS.
			String theDocID = (String)theValue;
			
			// Check that a matching document memo exists
			if (File.Exists(this.mySourceFolder + DOCMEMS_FOLDER + theDocID))
			{
				// A memo adds one document and one link to the statistics, matching the memo
				// document and the link that ExportDocMemo produces.
				this.myDocumentCount++;
				this.myMemoCount++;
			}
        }

        /// <summary>
        /// Validates the NODESYS file to ensure it is suitable for exporting.
        /// Count the number of nodes contained in the tree, and the number of memos.
        /// </summary>
        /// <returns>True if the index sys file is valid</returns>
        private Boolean ValidateAndCountNodesys()
        {
			// The reader is stored in myNodeSR because ValidateAndCountNode and GetNumChildNodes
			// read through that field. The first line is skipped, and the second is the root line.
			using(this.myNodeSR = 
					   new StreamReader(this.mySourceFolder + INDEXSYS_FILE, Encoding.Default))
            {
                String theLine = null;
                Int32 theNumChildNodes = 0;

                try
                {
                    // Ignore first line
                    myNodeSR.ReadLine();

                    // line 2
                    if ((theLine = myNodeSR.ReadLine()) != null)
                    {
                        // The root's last child is the special subtree, which is read separately;
                        // a child count of 4 therefore means three ordinary top-level nodes
                        // followed by the special subtree.
                        theNumChildNodes = this.GetNumChildNodes(theLine);

                        // Ignore quickbase 'Root' node, only specified children
                        for (Int32 i = 0; i < theNumChildNodes - 1; i++)
                        {
                            // Each call reads one node line and, recursively, all its descendants,
                            // so after the loop the reader stands at the special-root line.
                            ValidateAndCountNode();
                        }

                        ValidateAndCountSpecialNodes();
                    }
                    else
                    {
                        throw new Exception("Invalid indexsys - EOF");
                    }

                    return true;
                }
                catch
                {
                    // Any parse error, missing line or bad number ends validation with false,
                    // which Export reports as an invalid project.
                    return false;
                }
            }
        }

        /// <summary>
        /// Validates a non-special node and it's children and counts it's memos
        /// </summary>
        private void ValidateAndCountNode()
        {
            String theLine = null;
            Queue theLineElements = null;
            Int32 theNumChildren = 0;
			String theMemoIndexString = string.Empty;
			
			// Running out of lines here throws, which fails validation.
			theLine = myNodeSR.ReadLine();
			if (theLine != null)
			{
				theLineElements = LispUtil.TokeniseLine(myNodeSR, theLine);
				
				// A line with no tokens is skipped without being counted and without reading any
				// children. ExportNodeMemo and ExportNode skip such lines the same way, which
				// keeps the three passes aligned.
				if (theLineElements.Count == 0)
				{
					return;
				}

                // ExportNode skips the same empty lines, so the nodes statistic equals the number
                // of node elements written.
                myNodeCount++;
				
				Object theValue = null;
				
				//	Root
				theValue = theLineElements.Dequeue();
				// Expected node line: ( type name description memo ( created . modified ) codings
				// childCount. Description and memo may be null, and codings is either null or a
				// bracketed list.
				if (theValue.GetType() != typeof(Char) ||
					((Char)theValue) != '(')
				{
					throw new Exception("Invalid doc line - no open bracket");
				}

                // The token after the bracket must be a number; only its conversion is checked.
                theValue = theLineElements.Dequeue();
                try
                {
                    Convert.ToInt32(theValue);
                }
                catch
                {
                    throw new Exception("Invalid doc line - invalid doc type");
                }

				//	Node Name
				theValue = theLineElements.Dequeue();
				if (theValue.GetType() != typeof(String))
				{
					throw new Exception("Invalid node line - invalid node name");
				}
				
				//	Node Description
				theValue = theLineElements.Dequeue();
				if (theValue != null &&
					theValue.GetType() != typeof(String))
				{
					throw new Exception("Invalid node line - invalid node desc");
				}
			
				//	Node Memo
				theValue = theLineElements.Dequeue();
				// A non-null memo slot names a file under NODEMEMS. If that file is missing, no
				// error is raised and the memo is simply not counted.
				if (theValue != null)
				{
					if (theValue.GetType() != typeof(String))
					{
						throw new Exception("Invalid node line - invalid node desc");
					}

					theMemoIndexString = (String)theValue;

					// Check that a matching node memo exists
					if (File.Exists(this.mySourceFolder + NODEMEMS_FOLDER + theMemoIndexString))
					{
						// Every node that points at an existing memo file counts one link, even
						// when several nodes share the file.
						this.myMemoCount++;

						// A memo file shared by several nodes counts as one document, matching
						// ExportNodeMemo, which writes one memo document per file name.
						if (!this.myNodeMemoIDList.Contains(theMemoIndexString))
						{
							this.myNodeMemoIDList.Add(theMemoIndexString);
							this.myDocumentCount++;
						}
					}			
				}
			
				//	Creation and modification date
				theValue = theLineElements.Dequeue();
				if (theValue.GetType() != typeof(Char) ||
					((Char)theValue) != '(')
				{
					throw new Exception("Invalid node line - invalid date open");
				}

				theValue = theLineElements.Dequeue();
				if (theValue.GetType() != typeof(Int64))
				{
					throw new Exception("Invalid node line - invalid creation date");
				}
				LispUtil.ConvertLispUTC((Int64)theValue);

				theValue = theLineElements.Dequeue();
				if (theValue.GetType() != typeof(Char) ||
					((Char)theValue) != '.')
				{
					throw new Exception("Invalid node line - invalid date");
				}

				theValue = theLineElements.Dequeue();
				if (theValue.GetType() != typeof(Int64))
				{
					throw new Exception("Invalid node line - invalid creation date");
				}
				LispUtil.ConvertLispUTC((Int64)theValue);

				theValue = theLineElements.Dequeue();
				if (theValue.GetType() != typeof(Char) ||
					((Char)theValue) != ')')
				{
					throw new Exception("Invalid node line - invalid date close");
				}

				//	Coding
				theValue = theLineElements.Dequeue();
				// Codings layout: ( ( docName ( start . end ) ... ) ( docName ... ) ... ). For
				// example, ( ( "Interview" ( 2 . 3 ) ) ) codes text units 2 to 3 of Interview.
				if (theValue != null)
				{
					// Open bracket of codings
					if (theValue.GetType() != typeof(Char) ||
						((Char)theValue) != '(')
					{
						throw new Exception("Invalid coding section - no open bracket");
					}

					// Retrieve first nudist doc code
					theValue = theLineElements.Dequeue();
					// Each inner group that starts with '(' is one document's coding; the loop
					// stops on the closing bracket of the whole list, which is checked below.
					while (theValue.GetType() == typeof(Char) &&
						((Char)theValue) == '(')
					{
						// Doc name
						theValue = theLineElements.Dequeue();
						if (theValue.GetType() != typeof(String))
						{
							throw new Exception("Invalid code section - invalid doc name");
						}

						// Retrieve first nudist doc code unit range
						theValue = theLineElements.Dequeue();
						// Each range is ( start . end ) in text units, and both ends must convert
						// to Int32.
						while (theValue.GetType() == typeof(Char) &&
							((Char)theValue) == '(')
						{
							// Start unit
							theValue = theLineElements.Dequeue();
							try
							{
								Convert.ToInt32(theValue);
							}
							catch
							{
								throw new Exception("Invalid reference section - invalid start unit");
							}

							// Range seperator
							theValue = theLineElements.Dequeue();
							if (theValue.GetType() != typeof(Char) ||
								((Char)theValue) != '.')
							{
								throw new Exception("Invalid reference section - invalid range");
							}

							// End unit
							theValue = theLineElements.Dequeue();
							try
							{
								Convert.ToInt32(theValue);
							}
							catch
							{
								throw new Exception("Invalid reference section - invalid end unit");
							}

							// Range close
							theValue = theLineElements.Dequeue();
							if (theValue.GetType() != typeof(Char) ||
								((Char)theValue) != ')')
							{
								throw new Exception("Invalid reference section - invalid range close");
							}

							// Next doc code unit range
							theValue = theLineElements.Dequeue();
						}

						// Close of doc code
						if (theValue.GetType() != typeof(Char) ||
							((Char)theValue) != ')')
						{
							throw new Exception("Invalid code section - invalid code close");
						}

						// Next code
						theValue = theLineElements.Dequeue();
					}

					// Close of codings
					if (theValue.GetType() != typeof(Char) ||
						((Char)theValue) != ')')
					{
						throw new Exception("Invalid coding section - invalid code close");
					}
				}
			
				//	Child Nodes
				theValue = theLineElements.Dequeue();
                try
                {
					// The children follow this node line directly and each is read by a recursive
					// call, so the whole subtree is consumed depth first.
					theNumChildren = Convert.ToInt32(theValue);
                }
                catch
                {
					throw new Exception("Invalid node line - invalid child number");
                }

				for (Int32 i = 0; i < theNumChildren; i++)
				{
					ValidateAndCountNode();
				}
            }
            else
            {
                // A missing node line means the tree ends early, so validation fails.
                throw new Exception("Invalid node line - EOF");
            }

        }

        /// <summary>
        /// Validates a the special nodes and their children and counts their memos
        /// </summary>
        private void ValidateAndCountSpecialNodes()
        {
            String theLine = null;
            Int32 theNumChildren = 0;

            // Special root
            if ((theLine = myNodeSR.ReadLine()) != null)
            {
                // The special root must report at least 5 children, although only four are read
                // below: the working node with its subtree, the Free Nodes header with its
                // children, and two more nodes with their subtrees.
                theNumChildren = this.GetNumChildNodes(theLine);

                // Has at least 5 children
                if (theNumChildren < 5)
                {
                    throw new Exception("Invalid indexsys - special node tree invalid");
                }
            }
            else
            {
                throw new Exception("Invalid indexsys - missing '!Working Node!' node");
            }

            // Working Node
            this.ValidateAndCountNode();
            
            // Free Nodes Node
            if ((theLine = myNodeSR.ReadLine()) != null)
            {
                // The Free Nodes line is a header read by GetNumChildNodes and is not counted as a
                // node; only its children are counted.
                theNumChildren = this.GetNumChildNodes(theLine);

                // Each Subnode
                for (Int32 i = 0; i < theNumChildren; i++)
                {
                    this.ValidateAndCountNode();
                }
            }
            else
            {
                throw new Exception("Invalid indexsys - missing 'Free Nodes' node");
            }

            // MatrixNodes
            this.ValidateAndCountNode();

            // MatrixTree
            this.ValidateAndCountNode();
        }

        /// <summary>
        /// Retrieves the number of child nodes from a special node
        /// </summary>
        /// <param name="aLine">The line of the special node</param>
        /// <returns>The number of child nodes</returns>
        private Int32 GetNumChildNodes(String aLine)
        {
            // A header line must tokenise to exactly 13 items, and the 12th is the child count.
            // This matches the node layout with empty codings: ( type name description memo (
            // created . modified ) null childCount ), where childCount is the 12th item.
            Queue theLineElements = LispUtil.TokeniseLine(myNodeSR, aLine);
            Object theValue = null;
            Int32 theChildNodeCount = 0;

            if (theLineElements.Count != 13)
            {
                throw new Exception("Invalid indexsys - invalid special root item");
            }

            // After twelve dequeues theValue holds the 12th item; the 13th stays in the queue
            // unread.
            for (Int32 i = 0; i < 12; i++)
            {
                theValue = theLineElements.Dequeue();
            }

            //	Child Nodes
            try
            {
                // A null count converts to zero; a header whose 12th item is 7 returns 7.
                theChildNodeCount = Convert.ToInt32(theValue);
            }
            catch
            {
                throw new Exception("Invalid indexsys - invalid special root item children");
            }

            return theChildNodeCount;
        }

        /// <summary>
        /// Main entry point for export.
        /// </summary>
        private Int32 Export()
        {
			// This stays the success code unless writing the fallback error output also fails.
			Int32 theReturnCode = RETURN_CODE_SUCCESS;

			try
			{
				try
				{
					// Start Document
					this.myXmlTextWriter.WriteStartDocument();

					// Start project element and namespace
					this.myXmlTextWriter.WriteStartElement(XML_TAG_PROJECT, XML_TAG_NAME_SPACE);

					//  If project or source folder is invalid
					if (this.mySourceFolder == null ||
						!File.Exists(this.myProjectFilename))
					{
						// The source folder is null when the project path was invalid. In either
						// case only an error element is written, then the project element is
						// closed and the document ended.
						this.myXmlTextWriter.WriteStartElement(XML_TAG_ERROR);
						this.myXmlTextWriter.WriteElementString(XML_TAG_ERROR_CODE, (ERROR_CODE_NO_PROJECT_FILE).ToString());
						this.myXmlTextWriter.WriteElementString(XML_TAG_ERROR_MESSAGE, ERROR_MESSAGE_NO_PROJECT);
						this.myXmlTextWriter.WriteEndElement();
						this.myXmlTextWriter.WriteEndElement();
						this.myXmlTextWriter.WriteEndDocument();
					}
					// Else if project validation fails, output error
					else if (
						(File.Exists(this.mySourceFolder + DOCSYS_FILE) &&
							 !this.ValidateAndCountDocsys()) ||
							(File.Exists(this.mySourceFolder + INDEXSYS_FILE) &&
							 !this.ValidateAndCountNodesys()))
					{
						// Validation runs only for files that exist, so a project without DOCSYS
						// or INDEXSYS passes and exports no documents or nodes. Validation also
						// fills the counts that ExportStatistics writes, so it must run first.
						this.myXmlTextWriter.WriteStartElement(XML_TAG_ERROR);
						this.myXmlTextWriter.WriteElementString(XML_TAG_ERROR_CODE, (ERROR_CODE_PROJECT_INVALID).ToString());
						this.myXmlTextWriter.WriteElementString(XML_TAG_ERROR_MESSAGE, ERROR_MESSAGE_PROJECT_INVALID);
						this.myXmlTextWriter.WriteEndElement();
						this.myXmlTextWriter.WriteEndElement();
						this.myXmlTextWriter.WriteEndDocument();
					}
					// Else OK to try output the export
					else
					{
						// The project title is the folder name; C:\Data\Study gives Study.
						String theTitle = Path.GetFileName(mySourceFolder);
						DateTime theCreationDate = Directory.GetCreationTime(mySourceFolder);
						// The folder's last access time is what gets written as the modification
						// date.
						DateTime theLastAccessDate = Directory.GetLastAccessTime(mySourceFolder);

						// The statistics come from the validation counts and are written before
						// every other element.
						this.ExportStatistics();

						this.myXmlTextWriter.WriteStartElement(XML_TAG_PROPERTIES);
					
						this.myXmlTextWriter.WriteStartElement(XML_TAG_TITLE);
						// WriteRaw does no escaping, so EncodeForXml must turn markup characters
						// into entities and characters from 127 upward into numeric references.
						this.myXmlTextWriter.WriteRaw(EncodeForXml(theTitle));
						this.myXmlTextWriter.WriteEndElement();
						this.myXmlTextWriter.WriteElementString(XML_TAG_CREATION_DATE,
																theCreationDate.ToString(DATE_OUTPUT_STYLE));
						this.myXmlTextWriter.WriteElementString(XML_TAG_MODIFICATION_DATE,
																theLastAccessDate.ToString(DATE_OUTPUT_STYLE));

						this.myXmlTextWriter.WriteEndElement();

						// Order matters. ExportDocuments fills myDocIDMap and myDocOffsets, and
						// ExportNodeMemos fills myNodeMemoToDocMap; ExportNodes needs both to
						// write codings and memo links. ExportLinks then writes the link tables
						// those steps produced. Errors come last because ExportDocument and
						// ExportNode add them along the way.
						this.ExportDocuments();

						this.ExportNodeMemos();

						this.ExportNodes();

						this.ExportLinks();

						ArrayList theErrorMessage = null;
						for (Int32 i = 0; i < this.myErrorMessages.Count; i++)
						{
							// Entries have the form [code, item1, item2 or null, message], as
							// built in ExportDocument and ExportNode.
							theErrorMessage = (ArrayList)this.myErrorMessages[i];

							this.myXmlTextWriter.WriteStartElement(XML_TAG_ERROR);
							this.myXmlTextWriter.WriteElementString(XML_TAG_ERROR_CODE,
																	theErrorMessage[0].ToString());
							this.myXmlTextWriter.WriteStartElement(XML_TAG_ERROR_ITEM_1);
							this.myXmlTextWriter.WriteRaw(EncodeForXml(theErrorMessage[1].ToString()));
							this.myXmlTextWriter.WriteEndElement();
							// Only unknown-document errors carry a second item, which is the node
							// name.
							if (theErrorMessage[2] != null)
							{
								this.myXmlTextWriter.WriteStartElement(XML_TAG_ERROR_ITEM_2);
								this.myXmlTextWriter.WriteRaw(EncodeForXml(theErrorMessage[2].ToString()));
								this.myXmlTextWriter.WriteEndElement();
							}
							this.myXmlTextWriter.WriteStartElement(XML_TAG_ERROR_MESSAGE);
							this.myXmlTextWriter.WriteRaw(EncodeForXml(theErrorMessage[3].ToString()));
							this.myXmlTextWriter.WriteEndElement();
							this.myXmlTextWriter.WriteEndElement();
						}


						// End project element and document
						this.myXmlTextWriter.WriteEndElement();
						this.myXmlTextWriter.WriteEndDocument();
					}
				}
				catch(Exception e)
				{
					try
					{
						// On unexpected error (probably disk space), delete the possibly invalid output file
						// and replace with dummy of same size to ensure can succeed.
						// This is reached when any step above throws, for example a
						// facts-independent parse error, a repeated name or ID in a Hashtable, or
						// a full disk. When out of disk space, the disk-space error is written
						// instead of the exception message.
						Boolean theOutOfDiskSpace = this.IsOutOfDiskSpace();

						// Deleting the spare file first frees DUMMY_FILE_SIZE bytes so the error
						// output below has room. It also resets the name, so the call in the
						// finally block does nothing.
						this.DeleteDummyOutputFile();

						// Closing releases the partial output before a new writer truncates the
						// same path and rewrites it.
						this.myXmlTextWriter.Close();
                        
                        // The result is not checked; if creation fails, the writes below throw and
                        // the inner catch sets the invalid output file code.
                        this.InitializeXmlTextWriter();
                        
                        // Start document and root
                        this.myXmlTextWriter.WriteStartDocument();
						this.myXmlTextWriter.WriteStartElement(XML_TAG_PROJECT, XML_TAG_NAME_SPACE);
					
						// Output error
						this.myXmlTextWriter.WriteStartElement(XML_TAG_ERROR);

						if (theOutOfDiskSpace)
						{
							this.myXmlTextWriter.WriteElementString(XML_TAG_ERROR_CODE, 
																	EncodeForXml(ERROR_CODE_OUT_OF_DISK_SPACE.ToString()));
							this.myXmlTextWriter.WriteElementString(XML_TAG_ERROR_MESSAGE,
																	EncodeForXml(ERROR_MESSAGE_OUT_OF_DISK_SPACE));
						}
						else
						{
							this.myXmlTextWriter.WriteElementString(XML_TAG_ERROR_CODE, 
				                EncodeForXml(ERROR_CODE_UNEXPECTED_EXCEPTION.ToString()));
							this.myXmlTextWriter.WriteStartElement(XML_TAG_ERROR_MESSAGE);
							this.myXmlTextWriter.WriteRaw(EncodeForXml(e.Message));
							this.myXmlTextWriter.WriteEndElement();
						}
		
						// End document
						this.myXmlTextWriter.WriteEndElement();
						this.myXmlTextWriter.WriteEndElement();
						this.myXmlTextWriter.WriteEndDocument();
					}
					catch
					{
						// Stops the output stream's finalizer from running later, because the
						// finally block closes the writer only on success.
						GC.SuppressFinalize(this.myXmlTextWriter.BaseStream);
						theReturnCode = RETURN_CODE_INVALID_OUTPUT_FILE;
					}
				}
			}
			finally
			{
				// Runs on every path; the spare file is removed here unless the failure handler
				// has already removed it.
				this.DeleteDummyOutputFile();
				if (theReturnCode == RETURN_CODE_SUCCESS && this.myXmlTextWriter != null)
				{
					this.myXmlTextWriter.Close();
				}
			}

            return theReturnCode;
        }

        /// <summary>
        /// Exports the statistics element
        /// </summary>
        private void ExportStatistics()
        {
            // The links figure is myMemoCount, one for each document memo link and node memo link
            // that ExportLinks writes.
            this.myXmlTextWriter.WriteStartElement(XML_TAG_STATISTICS);

            this.myXmlTextWriter.WriteElementString(XML_TAG_ATTRIBUTES, ZERO_VALUE);
            this.myXmlTextWriter.WriteElementString(XML_TAG_DOCUMENTS, 
                                                    this.myDocumentCount.ToString());
            this.myXmlTextWriter.WriteElementString(XML_TAG_DOCUMENT_SETS, ZERO_VALUE);
            this.myXmlTextWriter.WriteElementString(XML_TAG_NODES, 
                                                    this.myNodeCount.ToString());
            this.myXmlTextWriter.WriteElementString(XML_TAG_NODE_SETS, ZERO_VALUE);
            this.myXmlTextWriter.WriteElementString(XML_TAG_LINKS, 
                                                    this.myMemoCount.ToString());
                        
            this.myXmlTextWriter.WriteEndElement();	
        }

        /// <summary>
        /// Exports the documents listed in the docsys file
        /// </summary>
        private void ExportDocuments()
        {
			// Rereads DOCSYS, relying on the layout ValidateAndCountDocsys already checked, so
			// Int32.Parse and the casts in ExportDocument expect that check to have passed.
			if(File.Exists(this.mySourceFolder + DOCSYS_FILE))
            {
				using(StreamReader theDocSysSR = new StreamReader(this.mySourceFolder + DOCSYS_FILE, Encoding.Default))
                {
                    String theLine = null;

                    // Ignore initial blank line
                    theDocSysSR.ReadLine();

                    // Read next doc number
                    myNextDocNum = Int32.Parse(theDocSysSR.ReadLine());

                    // Ignore free filesys
                    theDocSysSR.ReadLine();

                    // Next document lines
                    while ((theLine = theDocSysSR.ReadLine()) != null)
                    {
                        // Each entry writes one document element followed immediately by its memo
                        // document, if it has one.
                        ExportDocument(theDocSysSR, theLine);
                    }
                }
            }
        }

        /// <summary>
        /// Exports the specified document line
        /// </summary>
        /// <param name="aSR">Handle to the doc sys file</param>
        /// <param name="aLine">The line in the docsys file</param>
        private void ExportDocument(StreamReader aSR, String aLine)
        {
            String   theDocName = null;
            Int32    theDocType = 0;
            Int32    theSectionOffset = 0;
            Int32    theTextUnits = 0;
            ArrayList theSections = new ArrayList();
            ArrayList theDocComment = null;
            ArrayList theDocOffsets = new ArrayList();
            DateTime theCreationDate = DateTime.Now;
            DateTime theModificationDate = DateTime.Now;
            String   theDocID = null;

            StringBuilder theParagraphString = new StringBuilder();
            String   theDocString = string.Empty;

            // The token types were checked in ValidateAndCountDocLine, so here tokens are read by
            // position and cast without further checks.
            Queue theDocLine = LispUtil.TokeniseLine(aSR, aLine);
            
            Object theValue = null;

            // Open bracket of doc data
            theValue = theDocLine.Dequeue();

            // Doc Name
            theValue = theDocLine.Dequeue();
            theDocName = (String)theValue;

            // Doc Type
            theValue = theDocLine.Dequeue();
            theDocType = Convert.ToInt32(theValue);

            //  Text units
            theValue = theDocLine.Dequeue();
            theTextUnits = Convert.ToInt32(theValue);

            // Sections
            theValue = theDocLine.Dequeue();
            // A non-null slot is the opening bracket of the section list; the loop below then
            // stops on, and consumes, the list's closing bracket.
            if (theValue != null)
            {
                theValue = theDocLine.Dequeue();
                // Section numbers are stored minus one so they can be compared with zero-based
                // paragraph indexes; section 1 therefore marks paragraph 0 as Heading1.
                while (theValue.GetType() == typeof(Int64))
                {
                    // Some how it added up an extra 1 so deduct 1 to get NVivo4 sections correct
                    theSections.Add(Convert.ToInt32(theValue) - 1);
                    theValue = theDocLine.Dequeue();
                }
            }
            
			// Created date
            theValue = theDocLine.Dequeue();
            // The dequeue above skipped the date group's opening bracket; this one takes the
            // creation stamp.
            theValue = theDocLine.Dequeue();
            theCreationDate = LispUtil.ConvertLispUTC((Int64)theValue);
			
			// Modified date
            theValue = theDocLine.Dequeue();
            // The dequeue above skipped the '.' separator; this one takes the modification stamp.
            theValue = theDocLine.Dequeue();
            theModificationDate = LispUtil.ConvertLispUTC((Int64)theValue);
			
			// Doc ID
            theValue = theDocLine.Dequeue();
            // The dequeue above skipped the date group's closing bracket; this one takes the ID.
            theValue = theDocLine.Dequeue();
            theDocID = (String)theValue;
            // Keyed by the lowercased name so that coding lookups in ExportNode ignore case; a
            // second document with the same name makes Add throw and ends the export with an
            // error.
            this.myDocIDMap.Add(theDocName.ToLower(), theDocID);

            // Ignore other data, for now
            
            // Get document content and facts files
            String theDocumentFilename = this.mySourceFolder + DOCFILES_FOLDER + theDocID;
            String theDocFactsFilename = this.mySourceFolder + DOCFACTS_FOLDER + theDocID;

            // The content file and the facts file must both exist, and the facts must parse.
            // Otherwise theDocComment stays null and a missing-content error is recorded. The
            // element is still written, with empty contents and no paragraphs, and codings that
            // refer to it are reported as unknown.
            if (File.Exists(theDocumentFilename ) &&
                File.Exists(theDocFactsFilename)) 
            {
				theDocComment = this.ReadDocFacts(theDocFactsFilename);
            }

            if (theDocComment != null)
            {
                // With facts [2, 3, 1], the first 2 lines become the description, and sections of
                // 3 lines and 1 line become two paragraphs.
                using (StreamReader theDocSR = new StreamReader(theDocumentFilename 
                                                    , Encoding.Default))
                {
                    // Read document comment - first token in theDocComment (doc facts file) is its line count
                    for (Int32 i = 0; i < (Int32)theDocComment[0]; i++) 
                    {
                        // Description lines keep their line breaks but are not part of the
                        // contents, so the offsets start at zero after them.
                        theDocString +=  theDocSR.ReadLine() + Environment.NewLine;
                    }
                    theSectionOffset = 0;
                    // Offsets are cumulative: entry k is where paragraph k starts, and the last
                    // entry is the total length, so n paragraphs give n+1 entries.
                    theDocOffsets.Add(theSectionOffset);
                    #region add to theString paragraphs
                    // theDocComment Elements are the line counts of the doc sections
                    for (Int32 i = 1; i < theDocComment.Count; i++)
                    {
                        StringBuilder theSectionString = new StringBuilder();

                        for (Int32 j = 0; j < (Int32)theDocComment[i]; j++)
                        {
                            String theLine = theDocSR.ReadLine();
                            // Non-empty lines are joined with no separator, and each empty line
                            // becomes a line break. With a two-character NewLine, lines "ab", "",
                            // "cd" give "ab", a break and "cd"; the break appended after the loop
                            // makes 8 characters, so the offsets become [0, 8].
                            if (theLine != string.Empty) 
                            {
                                theSectionString.Append(theLine);
                            } 
                            else 
                            {
                                theSectionString.Append(Environment.NewLine);
                            }
                        }
                        theSectionString.Append(Environment.NewLine);
                        theSectionOffset += theSectionString.Length;
                        theDocOffsets.Add(theSectionOffset);
                        theParagraphString.Append(theSectionString.ToString());
                    }
                    #endregion

					// For documents of type 0, invent a doc section for
					// each text unit
					#region Invent doc sections
					if (theDocType == 0)
					{
						// Placeholders are appended after any sections from the facts file. Each
						// "Text Unit i" plus NewLine is one more paragraph; with a two-character
						// NewLine, "Text Unit 1" adds 13 characters.
						for (Int32 i = 1; i <= theTextUnits; i++)
						{
							StringBuilder theTextUnitString = new StringBuilder();
							theTextUnitString.AppendFormat("Text Unit {0}", i);
							theTextUnitString.Append(Environment.NewLine);
							theSectionOffset += theTextUnitString.Length;
							theParagraphString.Append(theTextUnitString.ToString());
							theDocOffsets.Add(theSectionOffset);
						}
					}
					#endregion

					// Stored only when the content was read; ExportNode uses these offsets to
					// convert coding ranges.
					this.myDocOffsets.Add(theDocName.ToLower(), theDocOffsets);
				}		
            } 
            else 
            {
				// Add error message
				string strErrorMessage = String.Format(ERROR_MESSAGE_MISSING_DOCUMENT_CONTENT ,theDocName);
				// Items are the code, the document name, no second item, and the message.
				ArrayList theErrorMessage = new ArrayList();
				theErrorMessage.Add(ERROR_CODE_MISSING_DOCUMENT_CONTENT);
				theErrorMessage.Add(theDocName);
				theErrorMessage.Add(null);
				theErrorMessage.Add(strErrorMessage);
				this.myErrorMessages.Add(theErrorMessage);
            } 

            // Output document element
            myXmlTextWriter.WriteStartElement(XML_TAG_DOCUMENT);

            // Output document properties
            myXmlTextWriter.WriteAttributeString(XML_TAG_DOC_ID, theDocID);
            myXmlTextWriter.WriteAttributeString(XML_TAG_IS_RTF, FALSE_VALUE);
            myXmlTextWriter.WriteAttributeString(XML_TAG_IS_MEMO, FALSE_VALUE);

            myXmlTextWriter.WriteStartElement(XML_TAG_TITLE);
            myXmlTextWriter.WriteRaw(EncodeForXml(theDocName));
            myXmlTextWriter.WriteEndElement();

            // Each description line keeps its line break, so the placeholder line ends with one.
            if (theDocString != NUDIST_NO_DESCRIPTION + Environment.NewLine)
            {
                myXmlTextWriter.WriteStartElement(XML_TAG_DESCRIPTION);
                myXmlTextWriter.WriteRaw(EncodeForXml(theDocString));
				// WriteFullEndElement always writes an explicit end tag, so an empty element never
				// collapses to a self-closing tag.
				myXmlTextWriter.WriteFullEndElement();
            }

            myXmlTextWriter.WriteElementString(XML_TAG_CREATION_DATE, 
                                               theCreationDate.ToString(DATE_OUTPUT_STYLE));

            myXmlTextWriter.WriteElementString(XML_TAG_MODIFICATION_DATE, 
                                               theModificationDate.ToString(DATE_OUTPUT_STYLE));

            if (theDocType == 0)
            {
                // Only documents of type 0 get a sourceDocument element, and it holds a single
                // space.
                myXmlTextWriter.WriteElementString(XML_TAG_DOCUMENT_SOURCE, " ");
            }

            // Output contents
            myXmlTextWriter.WriteStartElement(XML_TAG_CONTENTS);
            // The contents hold only the paragraphs built above, not the description lines.
            myXmlTextWriter.WriteRaw(EncodeForXml(theParagraphString.ToString()));
			myXmlTextWriter.WriteFullEndElement();

            // Start components
            myXmlTextWriter.WriteStartElement(XML_TAG_COMPONENTS);
            
            // Output paragraph properties
            for (Int32 i = 0; i < theDocOffsets.Count - 1; i++) 
            {
                myXmlTextWriter.WriteStartElement(XML_TAG_PARAGRAPH);
                // Paragraph i gets Heading1 when i is in the adjusted section list. Its start is
                // offset i and its length is the gap to offset i+1, so offsets [0, 8, 12] give (0,
                // 8) and (8, 4).
                if (theSections.Contains(i)) 
                {
					myXmlTextWriter.WriteElementString(XML_TAG_STYLE, XML_VALUE_HEADING1);
                }
                else 
                {
                    myXmlTextWriter.WriteElementString(XML_TAG_STYLE, XML_VALUE_NORMAL);
                }
                myXmlTextWriter.WriteElementString(XML_TAG_START, ((Int32)theDocOffsets[i]).ToString());
                myXmlTextWriter.WriteElementString(XML_TAG_LENGTH, ((Int32)theDocOffsets[i + 1] - (Int32)theDocOffsets[i]).ToString());
                myXmlTextWriter.WriteEndElement();
            }

            // End components
			myXmlTextWriter.WriteFullEndElement();

            // End document
            myXmlTextWriter.WriteEndElement();

            // Output document memo, if one exists
            ExportDocMemo(theDocName);
        }

        /// <summary>
        /// Exports a document memo if one exists for the doc with the specified
        /// name.
        /// </summary>
        /// <param name="aDocName">The name of the document</param>
        private void ExportDocMemo(String aDocName)
        {
            // ExportDocument stored this ID in myDocIDMap just before calling here.
            String theDocID = (String)this.myDocIDMap[aDocName.ToLower()];

            String theLine = null;
            String theFilename = this.mySourceFolder + DOCMEMS_FOLDER + theDocID;

            if (File.Exists(theFilename))
            {
                StringBuilder theMemoBuilder = new StringBuilder();
                ArrayList theParagraphOffsets = new ArrayList();
                Int32 theOffset = 0;

                // Memo documents take IDs counting on from the number read from DOCSYS; if that
                // number was 12, the IDs are D12, then D13.
                String theDocumentID = GetNewDocID();
                // Keyed by the source document's ID; ExportLinks writes it as a link from that
                // document to this memo.
                this.myDocMemoLinks.Add(theDocID, theDocumentID);

                // Read memo
                using (StreamReader theMemoSR = new StreamReader(theFilename, Encoding.Default))
                {
                    // Every line, including empty ones, becomes one paragraph whose length
                    // includes its NewLine. With a two-character NewLine, lines "Hi" and "" give
                    // offsets [0, 4, 6], so the paragraphs are (0, 4) and (4, 2).
                    theParagraphOffsets.Add(0);
                    while ((theLine = theMemoSR.ReadLine()) != null)
                    {
                        theOffset += theLine.Length + Environment.NewLine.Length;
                        theParagraphOffsets.Add(theOffset);
                        theMemoBuilder.Append(theLine);
                        theMemoBuilder.Append(Environment.NewLine);
                    }
                }

                // Output document element
                this.myXmlTextWriter.WriteStartElement(XML_TAG_DOCUMENT);

                this.myXmlTextWriter.WriteAttributeString(XML_TAG_DOC_ID, theDocumentID);
                this.myXmlTextWriter.WriteAttributeString(XML_TAG_IS_RTF, FALSE_VALUE);
                this.myXmlTextWriter.WriteAttributeString(XML_TAG_IS_MEMO, TRUE_VALUE);

                this.myXmlTextWriter.WriteStartElement(XML_TAG_TITLE);
                this.myXmlTextWriter.WriteRaw(EncodeForXml(String.Format(MEMO_NAME_FORMAT, 
                                                                         aDocName)));
                this.myXmlTextWriter.WriteEndElement();

                this.myXmlTextWriter.WriteStartElement(XML_TAG_DESCRIPTION);
                this.myXmlTextWriter.WriteRaw(EncodeForXml(String.Format(DOC_MEMO_DESC_FORMAT, 
                                                                         aDocName)));
                this.myXmlTextWriter.WriteEndElement();

                // Memo dates are the time of export, not values read from the source.
                this.myXmlTextWriter.WriteElementString(XML_TAG_CREATION_DATE, 
                                                        DateTime.Now.ToString(DATE_OUTPUT_STYLE));

                this.myXmlTextWriter.WriteElementString(XML_TAG_MODIFICATION_DATE, 
                                                        DateTime.Now.ToString(DATE_OUTPUT_STYLE));

                // Output contents
                myXmlTextWriter.WriteStartElement(XML_TAG_CONTENTS);
                myXmlTextWriter.WriteRaw(EncodeForXml(theMemoBuilder.ToString()));
				myXmlTextWriter.WriteFullEndElement();

                // Start components
                myXmlTextWriter.WriteStartElement(XML_TAG_COMPONENTS);
                
                // Output paragraph properties
                for (Int32 i = 0; i < theParagraphOffsets.Count - 1; i++) 
                {
                    myXmlTextWriter.WriteStartElement(XML_TAG_PARAGRAPH);
                    myXmlTextWriter.WriteElementString(XML_TAG_STYLE, XML_VALUE_NORMAL);
                    myXmlTextWriter.WriteElementString(XML_TAG_START, ((Int32)theParagraphOffsets[i]).ToString());
                    myXmlTextWriter.WriteElementString(XML_TAG_LENGTH, ((Int32)theParagraphOffsets[i + 1] - (Int32)theParagraphOffsets[i]).ToString());
                    myXmlTextWriter.WriteEndElement();
                }

                // End components
				myXmlTextWriter.WriteFullEndElement();

                // End document
                this.myXmlTextWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Read the line count of each doc section from DocFacts
        /// </summary>
        /// <param name="aFilename">The doc facts file</param>
        private ArrayList ReadDocFacts(String aFilename) 
        {
            // Returns the integers from the facts file's groups in order, or null if the file
            // cannot be read or breaks the expected layout. ExportDocument treats element 0 as the
            // description's line count and the rest as section line counts.
            ArrayList theSectionCount = new ArrayList();
			try
			{
				using (StreamReader theSR = new StreamReader(aFilename, Encoding.Default))
				{
					// Read blank line
					theSR.ReadLine();

					// The second line holds ( (n . count) (n . count) ... ). The first number of
					// each pair must be Int64 and is ignored; the second is kept, so ( (10 . 2)
					// (40 . 3) ) yields [2, 3].
					Queue theDocFactLine = LispUtil.TokeniseLine(theSR, theSR.ReadLine());
					Object theValue = null;

					// Open bracket of doc facts
					theValue = theDocFactLine.Dequeue();
					if (theValue.GetType() != typeof(Char) ||
						((Char)theValue) != '(')
					{
						throw new Exception("Invalid docfacts - no initial open bracket");
					}

					// Groups
					theValue = theDocFactLine.Dequeue();
					// The loop runs while the next item is a bracket other than ')', so the outer
					// ')' ends it; a non-bracket item in that position also ends it without error.
					while (theValue.GetType() == typeof(Char) &&
						((Char)theValue) != ')')
					{
						// Group open
						if (theValue.GetType() != typeof(Char) ||
							((Char)theValue) != '(')
						{
							throw new Exception("Invalid docfacts - no group open bracket");
						}

						// Char count
						theValue = theDocFactLine.Dequeue();
						if (theValue.GetType() != typeof(Int64))
						{
							throw new Exception("Invalid docfacts - char count");
						}

						// Cons char
						theValue = theDocFactLine.Dequeue();
						if (theValue.GetType() != typeof(Char) ||
							((Char)theValue) != '.')
						{
							throw new Exception("Invalid docfacts - cons expected");
						}

						// Unknown
						theValue = theDocFactLine.Dequeue();
						try
						{
							theSectionCount.Add(Convert.ToInt32(theValue));
						}
						catch
						{
							throw new Exception("Invalid docfacts - char count");
						}

						// Group close
						theValue = theDocFactLine.Dequeue();
						if (theValue.GetType() != typeof(Char) ||
							((Char)theValue) != ')')
						{
							throw new Exception("Invalid docfacts - no group close bracket");
						}

						// Next char
						theValue = theDocFactLine.Dequeue();
					}
				}
			}
			catch
			{
				// ExportDocument reports any failure here as missing document content instead of
				// ending the export.
				theSectionCount = null;
			}

            return theSectionCount;
        }

        /// <summary>
        /// Generates a new unique doc ID
        /// </summary>
        /// <returns>The next doc id</returns>
        private String GetNewDocID() 
        {
			// Each ID is 'D' plus the counter before it is incremented, giving D5 then D6.
			return String.Format("D{0}",this.myNextDocNum++);
        }

        /// <summary>
        /// Generates a new unique node ID
        /// </summary>
        /// <returns>The next node id</returns>
        private String GetNewNodeID()
        {
			// Same scheme with 'N', starting at N1.
			return String.Format("N{0}",this.myNextNodeNum++);
        }


        /// <summary>
        /// Exports the node memos
        /// </summary>
        private void ExportNodeMemos() 
        {

            // Third read of INDEXSYS, assigning a new reader to myNodeSR and walking the tree in
            // the same order as validation. This ensures every node memo document exists before
            // ExportNodes looks up memo IDs.
            if (File.Exists(this.mySourceFolder + INDEXSYS_FILE)) 
            {
				using (StreamReader theNodeSR = new StreamReader(this.mySourceFolder + INDEXSYS_FILE, Encoding.Default))
                {
                    this.myNodeSR = theNodeSR;

                    String theLine = null;
                    Int32 theNumChildNodes = 0;

                    this.myNodeSR.ReadLine();

                    theLine = this.myNodeSR.ReadLine();
					
					// As in validation, the last of the root's children is the special subtree,
					// which ExportSpecialNodeMemos reads.
					theNumChildNodes = this.GetNumChildNodes(theLine);

					// Ignore quickbase 'Root' node, only specified children
					for (Int32 i = 0; i < theNumChildNodes - 1; i++)
					{
						ExportNodeMemo();
					}

					ExportSpecialNodeMemos();
				}
			}
		}

        /// <summary>
        /// Exports a node memo.
        /// </summary>
        private void ExportNodeMemo()
        {
            String theLine = null;
            String theNodeName = null;
            Int32  theNumChildren = 0;
			String theMemoIndexString = string.Empty;

            theLine = myNodeSR.ReadLine();
            // Uses the same node-line layout as ValidateAndCountNode; tokens are consumed by
            // position only to reach the memo slot and the child count.
            Queue theLineElements = LispUtil.TokeniseLine(myNodeSR, theLine);
            Object theValue = null;

            // Empty lines are skipped without reading any children, exactly as in validation.
            if (theLineElements.Count == 0)
            {
                return;
            }

            //	Root
            theValue = theLineElements.Dequeue();

            //	Type
            theValue = theLineElements.Dequeue();
            Convert.ToInt32(theValue);

            //	Node Name
            theValue = theLineElements.Dequeue();
            theNodeName = (String)theValue;
			
			//	Node Description
			theValue = theLineElements.Dequeue();
			
			//	Node Memo
			theValue = theLineElements.Dequeue();
			if (theValue != null &&
				theValue.GetType() == typeof(String))
			{
				theMemoIndexString = (String)theValue;
				
				// Check that a matching memo exists
				String theMemoPath = this.mySourceFolder + NODEMEMS_FOLDER + theMemoIndexString;
				if (File.Exists(theMemoPath))
				{				
					StringBuilder theMemoString = new StringBuilder();
					ArrayList theMemoParaLengths = new ArrayList();
					String theNodeMemoDocID = GetNewDocID();

					// If we've not already exported this memo file
					if (!myNodeMemoToDocMap.ContainsKey(theMemoIndexString))
					{
						this.myNodeMemoToDocMap.Add(theMemoIndexString, theNodeMemoDocID);

						// Read memo
						using (StreamReader theMemoSR = new StreamReader(theMemoPath, Encoding.Default))
						{
							while ((theLine = theMemoSR.ReadLine()) != null)
							{
								// Stores each line's length including NewLine; the loop below sums
								// them into start positions, so lengths [4, 2] give paragraphs (0,
								// 4) and (4, 2).
								theMemoParaLengths.Add(theLine.Length + System.Environment.NewLine.Length);
								theMemoString.Append(theLine);
								theMemoString.Append(Environment.NewLine);
							}
						}
					
						// Output document element
						this.myXmlTextWriter.WriteStartElement(XML_TAG_DOCUMENT);

						this.myXmlTextWriter.WriteAttributeString(XML_TAG_DOC_ID, theNodeMemoDocID);
						this.myXmlTextWriter.WriteAttributeString(XML_TAG_IS_RTF, FALSE_VALUE);
						this.myXmlTextWriter.WriteAttributeString(XML_TAG_IS_MEMO, TRUE_VALUE);

						this.myXmlTextWriter.WriteStartElement(XML_TAG_TITLE);
						this.myXmlTextWriter.WriteRaw(EncodeForXml(String.Format(MEMO_NAME_FORMAT, theNodeName)));
						this.myXmlTextWriter.WriteEndElement();

						this.myXmlTextWriter.WriteStartElement(XML_TAG_DESCRIPTION);
						this.myXmlTextWriter.WriteRaw(EncodeForXml(String.Format(NODE_MEMO_DESC_FORMAT, theNodeName)));
						this.myXmlTextWriter.WriteEndElement();

						this.myXmlTextWriter.WriteElementString(XML_TAG_CREATION_DATE, 
																System.DateTime.Now.ToString(DATE_OUTPUT_STYLE));

						this.myXmlTextWriter.WriteElementString(XML_TAG_MODIFICATION_DATE, 
																System.DateTime.Now.ToString(DATE_OUTPUT_STYLE));

						// Output contents
						myXmlTextWriter.WriteStartElement(XML_TAG_CONTENTS);
						myXmlTextWriter.WriteRaw(EncodeForXml(theMemoString.ToString()));
						myXmlTextWriter.WriteFullEndElement();

						// Start components
						myXmlTextWriter.WriteStartElement(XML_TAG_COMPONENTS);
                
						// Output paragraph properties
						Int32 theOffset = 0;
						for (Int32 i = 0; i < theMemoParaLengths.Count; i++) 
						{
							myXmlTextWriter.WriteStartElement(XML_TAG_PARAGRAPH);
							myXmlTextWriter.WriteElementString(XML_TAG_STYLE, XML_VALUE_NORMAL);
							myXmlTextWriter.WriteElementString(XML_TAG_START, theOffset.ToString());
							myXmlTextWriter.WriteElementString(XML_TAG_LENGTH, ((Int32)theMemoParaLengths[i]).ToString());
							theOffset += (Int32)theMemoParaLengths[i];
							myXmlTextWriter.WriteEndElement();
						}

						// End components
						myXmlTextWriter.WriteFullEndElement();

						// End document
						this.myXmlTextWriter.WriteEndElement();
					}
				}
			}

			//	Creation and modification date
			theValue = theLineElements.Dequeue();
			// Together with the dequeue above, these skip the whole date group: bracket, creation
			// stamp, separator, modification stamp, bracket.
			theValue = theLineElements.Dequeue();
			theValue = theLineElements.Dequeue();
			theValue = theLineElements.Dequeue();
			theValue = theLineElements.Dequeue();

            // Nudist doc codes
            theValue = theLineElements.Dequeue();
            // Codings are skipped without checks, but every token must still be consumed to reach
            // the child count.
            if (theValue != null)
            {
                theValue = theLineElements.Dequeue();
                while (theValue.GetType() == typeof(Char) &&
						((Char)theValue) == '(')
                {
                    // Doc name
                    theValue = theLineElements.Dequeue();

                    // Doc code ranges
                    theValue = theLineElements.Dequeue();
                    while (theValue.GetType() == typeof(Char) &&
							((Char)theValue) == '(')
                    {
                        // Code range
                        theValue = theLineElements.Dequeue();
                        // With the dequeue above, these four dequeues consume a range's start,
                        // separator, end and closing bracket.
                        theValue = theLineElements.Dequeue();
                        theValue = theLineElements.Dequeue();
                        theValue = theLineElements.Dequeue();

                        // Next code range
                        theValue = theLineElements.Dequeue();
                    }

                    // Next doc code
                    theValue = theLineElements.Dequeue();
                }
            }

			// Child nodes
			theValue = theLineElements.Dequeue();
			// Children are handled recursively, depth first, in the same order ExportNode will
			// use.
			theNumChildren = Convert.ToInt32(theValue);
			for (Int32 i = 0; i < theNumChildren; i++)
			{
				this.ExportNodeMemo();
			}
        }

        /// <summary>
        /// Exports the memos for the special nodes
        /// </summary>
        private void ExportSpecialNodeMemos()
        {
            String theLine = null;
            Int32 theNumChildNodes = 0;

            // First line is the special root
			if ((theLine = this.myNodeSR.ReadLine()) != null)
			{
                // Same structure as ValidateAndCountSpecialNodes: the working node subtree, the
                // Free Nodes header and its children, then two more subtrees.
                theNumChildNodes = this.GetNumChildNodes(theLine);
                
                // Special root must have at least 5 children
                if (theNumChildNodes < 5)
                {
                    throw new Exception("Invalid indexsys - special node tree invalid");
                }
            }
            else
            {
                throw new Exception("Invalid indexsys - missing '!Working Node!' node");
            }

            // Working Node
			this.ExportNodeMemo();

            // Quicknodes tree
			if ((theLine = this.myNodeSR.ReadLine()) != null)
			{
                theNumChildNodes = this.GetNumChildNodes(theLine);
                
                // Each child
				for (Int32 j = 0; j < theNumChildNodes; j++)
				{
					this.ExportNodeMemo();
				}
            }
            else
            {
                throw new Exception("Invalid indexsys - missing 'Free Nodes' node");
            }

            // Remaining special nodes
			this.ExportNodeMemo();
			this.ExportNodeMemo();
        }

        /// <summary>
        /// Exports the nodes in the index sys file
        /// </summary>
        private void ExportNodes() 
        {
            // Final pass over INDEXSYS, run after the node memos so that memo IDs are known; nodes
            // under the root get type Tree and no parent.
            if (File.Exists(this.mySourceFolder + INDEXSYS_FILE)) 
            {
				using (StreamReader theNodeSR = new StreamReader(this.mySourceFolder + INDEXSYS_FILE, Encoding.Default))
                {
                    this.myNodeSR = theNodeSR;

                    String theLine = null;
                    Int32 theNumChildNodes = 0;

                    // Read first two lines
                    this.myNodeSR.ReadLine();
					theLine = this.myNodeSR.ReadLine();

					// Get num root's child nodes
					theNumChildNodes = this.GetNumChildNodes(theLine);

					// Ignore nudist 'Root', only output child nodes
					for (Int32 i = 0; i < theNumChildNodes - 1; i++)
					{
						// Each call writes one top-level node and then all its descendants, each
						// as a separate node element.
						this.ExportNode(XML_VALUE_TREE_NODE, null);
					}

					// Export special nodes
					this.ExportSpecialNodes();
				}
			}
		}

        /// <summary>
        /// Exports a Nudist node
        /// </summary>
        /// <param name="aType">The type of the node</param>
        /// <param name="aParentID">The parent nudist id (if applicable)</param>
        private void ExportNode(String aType, String aParentID)
        {
            String theLine = null;
            String theNodeName = null;
            String theNodeDesc = null;
			
			DateTime theCreationDate = DateTime.Now;
			DateTime theModificationDate = DateTime.Now;
            Int32 theNumChildren = 0;
            String theNodeID = "";

			theLine = myNodeSR.ReadLine();
            // Token positions match the node-line layout checked in ValidateAndCountNode.
            Queue theLineElements = LispUtil.TokeniseLine(myNodeSR, theLine);
            Object theValue = null;

            // Empty lines produce no element and consume no node ID, which keeps the IDs in step
            // with the node count.
            if (theLineElements.Count == 0)
            {
                return;
            }

            // IDs follow reading order, so a parent always gets its ID before its children, which
            // receive it as aParentID.
            theNodeID = GetNewNodeID();

            //	Node Root
            theValue = theLineElements.Dequeue();

            //	Node Type
            theValue = theLineElements.Dequeue();
            Convert.ToInt32(theValue);

            //	Node Name
            theValue = theLineElements.Dequeue();
            theNodeName = (String)theValue;
			
			//	Node Description
			theValue = theLineElements.Dequeue();
			if (theValue != null)
			{
				theNodeDesc = (String)theValue;
			}
			
			//	Node Memo
			theValue = theLineElements.Dequeue();
			if (theValue != null &&
				theValue.GetType() == typeof(String))
			{
				// The memo slot holds a file name, and only memos that ExportNodeMemo wrote have
				// an ID in the map; a node whose memo file is missing therefore gets no link.
				String theMemoDocID = (String)this.myNodeMemoToDocMap[theValue];
				if (theMemoDocID != null)
				{
					this.myNodeMemoLinks.Add(theNodeID, theMemoDocID);
				}
			}
			
			//	Creation date
			theValue = theLineElements.Dequeue();
			// The dequeue above skipped the date group's opening bracket; this one takes the
			// creation stamp.
			theValue = theLineElements.Dequeue();
			theCreationDate = LispUtil.ConvertLispUTC((Int64)theValue);
			
			//	Modification date
			theValue = theLineElements.Dequeue();
			// The dequeue above skipped the '.' separator; this one takes the modification stamp.
			theValue = theLineElements.Dequeue();
			theModificationDate = LispUtil.ConvertLispUTC((Int64)theValue);

			//	Date close
			theValue = theLineElements.Dequeue();

			// Output node element
			myXmlTextWriter.WriteStartElement(XML_TAG_NODE);

			// Output node properties
			myXmlTextWriter.WriteAttributeString(XML_TAG_NODE_ID, theNodeID);
			myXmlTextWriter.WriteAttributeString(XML_TAG_NODE_TYPE, aType);

			myXmlTextWriter.WriteStartElement(XML_TAG_TITLE);
			myXmlTextWriter.WriteRaw(EncodeForXml(theNodeName));	
			myXmlTextWriter.WriteEndElement();

			// Output note if one exists 
			if (theNodeDesc != null &&
                theNodeDesc != string.Empty)
			{
				myXmlTextWriter.WriteStartElement(XML_TAG_DESCRIPTION);
                myXmlTextWriter.WriteRaw(EncodeForXml(theNodeDesc));	
				myXmlTextWriter.WriteEndElement();
			}

			myXmlTextWriter.WriteElementString(XML_TAG_CREATION_DATE, 
					                           theCreationDate.ToString(DATE_OUTPUT_STYLE));

			myXmlTextWriter.WriteElementString(XML_TAG_MODIFICATION_DATE,
					                           theModificationDate.ToString(DATE_OUTPUT_STYLE));

			// Output codings
			theValue = theLineElements.Dequeue();
			// A null slot means the node has no codings and no coding element is written;
			// otherwise theValue is the opening bracket of the list.
			if (theValue != null)
			{
                #region NVivo4 codes nodes in RTF files are very complicated
                String theDocName = null;
                String theDocID = null;
                ArrayList theDocOffsets = null;
                Int32 theStart = 0;
                Int32 theEnd = 0;

                myXmlTextWriter.WriteStartElement(XML_TAG_CODING);

                // First doc code
                theValue = theLineElements.Dequeue();
                while (theValue.GetType() == typeof(Char) &&
                        ((Char)theValue) == '(')
                {
                    theValue = theLineElements.Dequeue();
                    theDocName = (String)theValue;

                    // Looked up by lowercased name; a document whose content could not be read has
                    // an ID but no offsets entry.
                    theDocID = (String)this.myDocIDMap[theDocName.ToLower()];
                    theDocOffsets = (ArrayList)this.myDocOffsets[theDocName.ToLower()];

                    // The error is recorded once per coded document; its ranges are still consumed
                    // below but produce no code element.
                    if (theDocID == null ||
                        theDocOffsets == null)
                    {
                        // Record an error for the unknown document
						ArrayList theErrorMessage = new ArrayList();
						theErrorMessage.Add(ERROR_CODE_UNKNOWN_CODE_DOCUMENT);
						theErrorMessage.Add(theDocName);
						theErrorMessage.Add(theNodeName);
						theErrorMessage.Add(String.Format(ERROR_MESSAGE_UNKNOWN_CODE_DOCUMENT,
							theDocName, theNodeName));
						myErrorMessages.Add(theErrorMessage);
                    }

                    // First doc code unit range
                    theValue = theLineElements.Dequeue();
                    while (theValue.GetType() == typeof(Char) &&
                        ((Char)theValue) == '(')
                    {
                        theValue = theLineElements.Dequeue();
                        // Ranges count text units from one; the separator token is skipped between
                        // start and end.
                        theStart = Convert.ToInt32(theValue);
                    
                        theValue = theLineElements.Dequeue();

                        theValue = theLineElements.Dequeue();
                        theEnd = Convert.ToInt32(theValue);
                    
                        theValue = theLineElements.Dequeue();

                        if (theDocID != null &&
                            theDocOffsets != null)
                        {
                            // Clip starting character if necessary
                            if (theStart < 1)
                            {
                                // Clipping keeps both indexes inside the offsets list: a start
                                // below 1 becomes 1, an end past the last unit becomes the last
                                // unit, and a reversed range collapses to the end unit.
                                theStart = 1;
                            }

                            // Clips ending character if necessary
                            if (theEnd >= theDocOffsets.Count)
                            {
                                // Offsets [0, 8, 12, 25] hold three units, so an end of 5 becomes
                                // 3.
                                theEnd = theDocOffsets.Count - 1;
                            }

                            // Clip range if reversed
                            if (theStart > theEnd)
                            {
                                theStart = theEnd;
                            }
                        
                            // Non normalized to Xml schema character
                            // offsets, create coding element
                            myXmlTextWriter.WriteStartElement(XML_TAG_CODE);

                            myXmlTextWriter.WriteElementString(XML_TAG_DOCUMENT, theDocID);

                            // Unit k spans offsets k-1 to k, so with offsets [0, 8, 12, 25] the
                            // range 2 to 3 starts at 8 with length 25 - 8 = 17.
                            Int32 theStartChar = (Int32)theDocOffsets[theStart - 1];
                            Int32 theLength = (Int32)theDocOffsets[theEnd] - theStartChar;
                            myXmlTextWriter.WriteElementString(XML_TAG_START, theStartChar.ToString());
                            myXmlTextWriter.WriteElementString(XML_TAG_LENGTH, theLength.ToString());

                            myXmlTextWriter.WriteEndElement();
                        }

                        // Next doc code unit range
                        theValue = theLineElements.Dequeue();
                    }

                    // Next doc id
                    theValue = theLineElements.Dequeue();
                }
                
                // Always closed with an explicit end tag, even when every coded document was
                // unknown and no code element was written.
                myXmlTextWriter.WriteFullEndElement();

                #endregion

            }
			
			// Output parent if one exists
			if (aParentID != null)
			{
				// Children are written after this node's element is closed, so the hierarchy is
				// carried only by the parent element, not by nesting.
				myXmlTextWriter.WriteElementString(XML_TAG_PARENT, aParentID);
			}

			// End node
			myXmlTextWriter.WriteEndElement();
			
			//	Child Nodes
			theValue = theLineElements.Dequeue();
            // Children inherit aType, so every node below a Free node is also Free.
            theNumChildren = Convert.ToInt32(theValue);
            for (Int32 i = 0; i < theNumChildren; i++)
            {
                ExportNode(aType, theNodeID);
            }
        }

        /// <summary>
        /// Exports the nodes in the special nodes tree
        /// </summary>
        private void ExportSpecialNodes()
        {
            String theLine = null;
            Int32 theNumChildNodes = 0;

            // First line is the special root
            if ((theLine = myNodeSR.ReadLine()) != null)
            {
                // Reads the special subtree in the same order as validation; the header lines
                // themselves produce no node element.
                theNumChildNodes = this.GetNumChildNodes(theLine);

                if (theNumChildNodes < 5)
                {
                    throw new Exception("Invalid indexsys - special node tree invalid");
                }
            }
            else
            {
                throw new Exception("Invalid indexsys - missing '!Working Node!' node");
            }

			// Output Working Node
            this.ExportNode(XML_VALUE_TREE_NODE, null);
			
			// Output Quicknodes tree
			if ((theLine = this.myNodeSR.ReadLine()) != null)
			{
                theNumChildNodes = this.GetNumChildNodes(theLine);

				for (Int32 i = 0; i < theNumChildNodes; i++)
				{
					// Children of the Free Nodes header are written as Free nodes with no parent;
					// the header itself is not written.
					this.ExportNode(XML_VALUE_FREE_NODE, null);
				}
			}
            else
            {
                throw new Exception("Invalid indexsys - missing 'Free Nodes' node");
            }

			// Output Extra x 2
            this.ExportNode(XML_VALUE_TREE_NODE, null);
            this.ExportNode(XML_VALUE_TREE_NODE, null);
		}

        /// <summary>
        /// Exports the links between documents or nodes and their memos
        /// </summary>
        private void ExportLinks()
        {
            // Hashtable enumeration order is not defined, so links may come out in any order.
            // Document memo links go from the DOCSYS ID to the generated memo ID.
            foreach (DictionaryEntry theEntry in this.myDocMemoLinks)
            {
                this.myXmlTextWriter.WriteStartElement(XML_TAG_LINK);

                this.myXmlTextWriter.WriteElementString(XML_TAG_SOURCE_DOC, (String)theEntry.Key);

                this.myXmlTextWriter.WriteElementString(XML_TAG_DESTINATION_DOC, (String)theEntry.Value);

                this.myXmlTextWriter.WriteEndElement();
            }

            // Node links go from the generated node ID to the memo document ID, and several nodes
            // may point at the same memo document.
            foreach (DictionaryEntry theEntry in this.myNodeMemoLinks)
            {
                this.myXmlTextWriter.WriteStartElement(XML_TAG_LINK);

                this.myXmlTextWriter.WriteElementString(XML_TAG_SOURCE_NODE, (String)theEntry.Key);

                this.myXmlTextWriter.WriteElementString(XML_TAG_DESTINATION_DOC, (String)theEntry.Value);

                this.myXmlTextWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Change all special chars to xml special chars
        /// </summary>
        /// <param name="aLine">The text to encode</param>
        /// <returns>The encoded text</returns>
        private String EncodeForXml(String aLine) 
        {
            // Characters below 127 are escaped or copied. Control characters other than carriage
            // return, line feed and tab are dropped. Every character from 127 upward becomes a
            // decimal reference, so é (233) gives &#233;. A null argument throws
            // NullReferenceException at Length.
            StringBuilder theNewLine = new StringBuilder();
            for (Int32 i = 0; i < aLine.Length; i++ ) 
            {
                if (aLine[i] < LAST_NORMAL_ASCII_CHAR)
                {
					switch (aLine[i])
					{
						case '<':
							theNewLine.Append("&lt;");
							break;
						case '>':
							theNewLine.Append("&gt;");
							break;
						case '\'':
							theNewLine.Append("&apos;");
							break;
						case '"':
							theNewLine.Append("&quot;");
							break;
						case '&':
							theNewLine.Append("&amp;");
							break;
						case '\r':
							theNewLine.Append("\r");
							break;
						case '\n':
							theNewLine.Append("\n");
							break;
						case '\t':
							theNewLine.Append("\t");
							break;
						default:
							// Anything below 0x20 that was not handled above is a control
							// character that XML 1.0 does not allow, so it is dropped.
							if (aLine[i] >= 0x20)
							{
								theNewLine.Append(aLine[i]);
							}
							break;
					}
                } 
                else 
                {
                    theNewLine.AppendFormat("&#{0};", (Int32)aLine[i]);
                }

            }

            return theNewLine.ToString();
        }
		
        /// <summary>
        /// True when the output is on a drive letter with fewer than DUMMY_FILE_SIZE bytes free.
        /// </summary>
        private Boolean IsOutOfDiskSpace()
        {
			if (myOutputFilename.Length > 2 &&
				myOutputFilename[1] == ':')
			{
				// For D:\out.xml the letter D names the drive; paths without a drive letter skip
				// the check.
				DriveInfo theDriveInfo = new DriveInfo(this.myOutputFilename.Substring(0, 1));
                if (theDriveInfo.AvailableFreeSpace < DUMMY_FILE_SIZE) 
				{
					return true;
				}
			}
			return false;
		}
		
        /// <summary>
        /// Reserves DUMMY_FILE_SIZE bytes beside the output by writing that many spaces to the
        /// spare file; Export deletes the file after a failure to free room for the error output,
        /// and deletes it again at the end. Returns false without writing when a drive-letter path
        /// has less free space than that.
        /// </summary>
        private Boolean CreateDummyOutputFile()
        {
			// If the output is on a drive letter, check there is room for the dummy file
			if (this.IsOutOfDiskSpace())
			{
				return false;
			}
			
			// Write dummy output file
			this.myDummyOutputFilename = this.myOutputFilename + DUMMY_FILE_EXTENSION;
			// StreamWriter's default UTF-8 writes each space as one byte, so the file is exactly
			// DUMMY_FILE_SIZE bytes; an exception here propagates to Init, which returns false.
			StreamWriter theSW = new StreamWriter(this.myDummyOutputFilename);
			for (Int32 i = 0; i < DUMMY_FILE_SIZE; i++)
			{
				theSW.Write(" ");
			}
			theSW.Close();

			return true;
		}
		
		/// <summary>
		/// Clearing the name makes a second call do nothing, so both the failure handler and the
		/// finally block can call it.
		/// </summary>
		private void DeleteDummyOutputFile()
		{
			if (this.myDummyOutputFilename != null)
			{
				// File.Delete does not throw when the file is already gone.
				File.Delete(this.myDummyOutputFilename);
				this.myDummyOutputFilename = null;
			}
        }
		
		#endregion
    }
}
