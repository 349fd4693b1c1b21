/*
 * Builds source code for a data access class by running an XSLT template over an XML description
 * of a table, then compiles that code or saves it to a file. A caller supplies a table name and,
 * optionally, a ready structure document. GenerateDAC and GenerateCustomDAC fill StructureDOM from
 * a stored procedure only when it is empty, pick a template by prefix and language, and store the
 * transform result in commonCode. Compile passes commonCode to the script engine and keeps the
 * resulting assembly, which Version and AssemblyVersion read. Most failures are not thrown but
 * appended to the static ErrorMessages list, so callers should check it after each step.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Windows.Forms;
using Framework.DataAccess;
using System.Data.SqlClient;
using System.Reflection;
using Framework.FieldTypes;
using DotNetScripting;

namespace Framework.DACCreator
{
  public class CommonGenerator
  {
    /// <summary>
    /// Selects both the template file suffix, as in DAC_csharp.xsl, and the language handed to the
    /// script engine in Compile.
    /// </summary>
    private LanguageType languageType;
    public Assembly GeneratedAssembly
    {
      get { return generatedAssembly; }
    }

    /// <summary>
    /// Fallback template folder; each constructor overwrites it with a Templates folder next to the
    /// running executable.
    /// </summary>
    private string xslPath = @"D:\Sources\CommonProjects\CustomFieldsManager\Templates\";
    private string tableName = "";
    /// <summary>
    /// Holds the output of the last transform, or text set through CommonCode; it is empty after a
    /// failed transform.
    /// </summary>
    private string commonCode = "";
    /// <summary>
    /// An empty document means "not loaded yet": the Generate* entry points query the database only
    /// while its OuterXml is blank.
    /// </summary>
    public XmlDocument StructureDOM = new XmlDocument();
    private Assembly generatedAssembly = null;
    /// <summary>
    /// Static, so it is shared by every instance, and this class never clears it; messages pile up
    /// across instances and calls.
    /// </summary>
    public static ArrayList ErrorMessages = new ArrayList();

    public CommonGenerator(string tableName)
    {
      string appPath = Application.ExecutablePath;
      // Example: an executable at C:\App\Tool.exe gives C:\App\Templates\, which already ends in a
      // backslash so a file name can be appended directly.
      string approot = appPath.Substring(0, appPath.LastIndexOf(@"\") + 1) + "Templates" + @"\";
      if (approot != String.Empty)
      {
        xslPath = approot;
      }
      this.tableName = tableName;
      this.languageType = LanguageType.csharp;
    }

    public CommonGenerator(string tableName, LanguageType languageType)
    {
      string appPath = Application.ExecutablePath;
      string approot = appPath.Substring(0, appPath.LastIndexOf(@"\") + 1) + "Templates" + @"\";
      if (approot != String.Empty)
      {
        xslPath = approot;
      }
      this.tableName = tableName;
      this.languageType = languageType;
    }

    /// <summary>
    /// Passing a structure document here makes GenerateDAC and GenerateCustomDAC skip the database
    /// query, since StructureDOM is no longer empty.
    /// </summary>
    public CommonGenerator(string tableName, XmlDocument xmldoc)
    {
      string appPath = Application.ExecutablePath;
      string approot = appPath.Substring(0, appPath.LastIndexOf(@"\") + 1) + "Templates" + @"\";
      if (approot != String.Empty)
      {
        xslPath = approot;
      }
      this.tableName = tableName;
      this.StructureDOM = xmldoc;
      this.languageType = LanguageType.csharp;
    }

    public CommonGenerator(string tableName, XmlDocument xmldoc, LanguageType languageType)
    {
      string appPath = Application.ExecutablePath;
      string approot = appPath.Substring(0, appPath.LastIndexOf(@"\") + 1) + "Templates" + @"\";
      if (approot != String.Empty)
      {
        xslPath = approot;
      }
      this.tableName = tableName;
      this.StructureDOM = xmldoc;
      this.languageType = languageType;
    }

    public XmlDocument GetTableStructure()
    {
      XmlDocument doc = new XmlDocument();
      // With no resolver, LoadXml does not fetch external resources such as DTDs referenced by the
      // returned XML.
      doc.XmlResolver = null;
      try
      {
        using (SqlConnection conn = new SqlConnection(this.ConnectionString))
        {
          string command = "exec GetTableColumnsXML @tableName";
          SqlCommand SQLComm = new SqlCommand(command, conn);
          // The table name travels as a parameter value to the stored procedure rather than being
          // spliced into the command text.
          SQLComm.Parameters.AddWithValue("@tableName", tableName);
          conn.Open();
          using (XmlReader rdr = SQLComm.ExecuteXmlReader())
          {
            // Read positions the reader on the first node so that ReadOuterXml returns the whole
            // root element. An empty result makes LoadXml throw, which is recorded, and an empty
            // document is returned.
            rdr.Read();
            doc.LoadXml(rdr.ReadOuterXml());
          }
        }
      }
      catch (Exception exc)
      {
        // Walks the InnerException chain so each nested message is recorded, outermost first.
        for (Exception ex = exc; ex != null; ex = ex.InnerException)
        {
          ErrorMessages.Add(ex.Message);
        }
      }

      return doc;
    }

    public XmlDocument GetTableCustomFieldsStructure()
    {
      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      try
      {
        using (SqlConnection conn = new SqlConnection(this.ConnectionString))
        {
          string command = "exec GetTableCustomFieldsXML @tableName";
          SqlCommand SQLComm = new SqlCommand(command, conn);
          SQLComm.Parameters.AddWithValue("@tableName", tableName);
          conn.Open();
          using (XmlReader rdr = SQLComm.ExecuteXmlReader())
          {
            rdr.Read();
            string s = rdr.ReadOuterXml();
            // Unlike GetTableStructure, an empty result is accepted here and yields an empty
            // document with no error recorded.
            if (s != String.Empty)
            {
              doc.LoadXml(s);
            }
          }
        }
      }
      catch (Exception exc)
      {
        for (Exception ex = exc; ex != null; ex = ex.InnerException)
        {
          ErrorMessages.Add(ex.Message);
        }
      }
      return doc;
    }

    public void GenerateDAC()
    {
      if (tableName != String.Empty)
      {
        // The structure is fetched only once per instance, so calling GenerateDAC after
        // GenerateCustomDAC on the same object reuses the custom-fields structure.
        if (this.StructureDOM.OuterXml.Trim() == String.Empty)
        {
          StructureDOM = GetTableStructure();
        }
        // Example: with visualbasic this loads xslPath + "DAC_visualbasic.xsl".
        Generate(xslPath + "DAC_" + languageType.ToString() + ".xsl");
      }
    }

    public void GenerateCustomDAC()
    {
      if (tableName != String.Empty)
      {
        if (this.StructureDOM.OuterXml.Trim() == String.Empty)
        {
          StructureDOM = GetTableCustomFieldsStructure();
        }
        Generate(xslPath + "custom_" + languageType.ToString() + ".xsl");
      }
    }

    public void GenerateCustomDAC(bool IncrementRevision)
    {
      if (tableName != String.Empty)
      {
        if (this.StructureDOM.OuterXml.Trim() == String.Empty)
        {
          StructureDOM = GetTableCustomFieldsStructure();
        }
        if (!IncrementRevision)
        {
          Generate(xslPath + "custom_" + languageType.ToString() + ".xsl");
        }
        else
        {
          XmlElement elemTable = (XmlElement)StructureDOM.SelectSingleNode("//table");
          string dllVersion = String.Empty;
          if (elemTable != null) dllVersion = elemTable.GetAttribute("dll_version");
          else dllVersion = "1.0.0.0";

          if (dllVersion != null && dllVersion.Trim() != String.Empty)
          {
            string revision = dllVersion.Substring(dllVersion.LastIndexOf(".") + 1);
            int iRevision;
            try
            {
              iRevision = int.Parse(revision);
            }
            catch
            {
              iRevision = 0;
            }

            iRevision++;

            // The incremented revision is written into the template's revision parameter before
            // the transform runs.
            Generate(xslPath + "custom_" + languageType.ToString() + ".xsl", iRevision.ToString());
          }
          else
          {
            Generate(xslPath + "custom_" + languageType.ToString() + ".xsl");
          }
        }
      }
    }

    public void Generate(string xslTemplatePath)
    {
      string output = string.Empty;

      try
      {
        XPathNavigator XMLStructureNavigator;
        XmlDocument XSLT = new XmlDocument();
        XmlUrlResolver Resolver;
        XsltArgumentList args = null;
        XslTransform transformer;

        // An empty StructureDOM has no DocumentElement; the resulting exception is caught and
        // commonCode becomes empty.
        XMLStructureNavigator = this.StructureDOM.DocumentElement.CreateNavigator();

        XSLT.Load(xslTemplatePath);

        Resolver = new XmlUrlResolver();

        transformer = new XslTransform();
        // The resolver lets the template pull in included or imported stylesheets; this assembly's
        // evidence is passed as the stylesheet's evidence.
        transformer.Load(XSLT, Resolver, this.GetType().Assembly.Evidence);

        TextWriter writer = new StringWriter();
        // Unlike the other Generate overloads, output passes through an XmlTextWriter with
        // indented formatting.
        XmlTextWriter xmlwriter = new XmlTextWriter(writer);
        xmlwriter.Formatting = Formatting.Indented;

        transformer.Transform(XMLStructureNavigator, args, xmlwriter, null);

        output = writer.ToString();
      }
      catch (Exception exc)
      {
        for (Exception ex = exc; ex != null; ex = ex.InnerException)
        {
          ErrorMessages.Add(ex.Message);
        }
        output = string.Empty;
      }

      // commonCode is replaced on every call, including with an empty string after a failure.
      this.commonCode = output;
    }

    /// <summary>
    /// Same transform, but with a template the caller already holds in memory instead of a file
    /// path.
    /// </summary>
    public void Generate(XmlDocument xsldoc)
    {
      string output = string.Empty;

      try
      {
        XPathNavigator XMLStructureNavigator;
        XmlUrlResolver Resolver;
        XsltArgumentList args = null;
        XslTransform transformer;

        XMLStructureNavigator = this.StructureDOM.DocumentElement.CreateNavigator();

        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xsldoc.NameTable);
        nsmgr.AddNamespace("xsl", @"http://www.w3.org/1999/XSL/Transform");

        Resolver = new XmlUrlResolver();

        transformer = new XslTransform();
        transformer.Load(xsldoc, Resolver, this.GetType().Assembly.Evidence);

        TextWriter writer = new StringWriter();
        transformer.Transform(XMLStructureNavigator, args, writer, null);

        output = writer.ToString();
      }
      catch (Exception exc)
      {
        for (Exception ex = exc; ex != null; ex = ex.InnerException)
        {
          ErrorMessages.Add(ex.Message);
        }
        output = string.Empty;
      }

      this.commonCode = output;
    }

    public void Generate(string xslTemplatePath, string revision)
    {
      string output = string.Empty;

      try
      {
        XPathNavigator XMLStructureNavigator;
        XmlDocument XSLT = new XmlDocument();
        XmlUrlResolver Resolver;
        XsltArgumentList args = null;
        XslTransform transformer;

        XMLStructureNavigator = this.StructureDOM.DocumentElement.CreateNavigator();

        XSLT.Load(xslTemplatePath);
        XmlNamespaceManager nsmgr = new XmlNamespaceManager(XSLT.NameTable);
        nsmgr.AddNamespace("xsl", @"http://www.w3.org/1999/XSL/Transform");

        // Overwrites the text of the template's revision parameter, so the template sees the given
        // revision as the parameter's default value. Only the copy loaded from disk changes.
        XmlNode node = XSLT.SelectSingleNode("//xsl:param[@name='revision']", nsmgr);
        if (node != null) node.InnerText = revision;

        Resolver = new XmlUrlResolver();

        transformer = new XslTransform();
        transformer.Load(XSLT, Resolver, this.GetType().Assembly.Evidence);

        TextWriter writer = new StringWriter();

        transformer.Transform(XMLStructureNavigator, args, writer, null);

        output = writer.ToString();
      }
      catch (Exception exc)
      {
        for (Exception ex = exc; ex != null; ex = ex.InnerException)
        {
          ErrorMessages.Add(ex.Message);
        }
        output = string.Empty;
      }
      this.commonCode = output;
    }

    public void Generate(string revision, XmlDocument xsldoc)
    {
      string output = string.Empty;

      try
      {
        XPathNavigator XMLStructureNavigator;
        XmlUrlResolver Resolver;
        XsltArgumentList args = null;
        XslTransform transformer;

        XMLStructureNavigator = this.StructureDOM.DocumentElement.CreateNavigator();

        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xsldoc.NameTable);
        nsmgr.AddNamespace("xsl", @"http://www.w3.org/1999/XSL/Transform");

        // Changes the caller's xsldoc in place, so the revision stays in that document for later
        // transforms.
        XmlNode node = xsldoc.SelectSingleNode("//xsl:param[@name='revision']", nsmgr);
        if (node != null) node.InnerText = revision;

        Resolver = new XmlUrlResolver();

        transformer = new XslTransform();
        transformer.Load(xsldoc, Resolver, this.GetType().Assembly.Evidence);

        TextWriter writer = new StringWriter();
        transformer.Transform(XMLStructureNavigator, args, writer, null);

        output = writer.ToString();
      }
      catch (Exception exc)
      {
        for (Exception ex = exc; ex != null; ex = ex.InnerException)
        {
          ErrorMessages.Add(ex.Message);
        }
        output = string.Empty;
      }

      this.commonCode = output;
    }

    public bool Compile(string assemblyPath, ArrayList assemblies)
    {
      try
      {
        // The engine's error list is static; clearing it first means only this compile's errors
        // are copied below.
        DotNetScriptEngine.ErrorMessages.Clear();
        DotNetScriptEngine evalEngine = new DotNetScriptEngine();

        if (!evalEngine.Compile(assemblyPath, this.commonCode, assemblies, languageType))
        {
          foreach (DotNetScriptEngineError error in DotNetScriptEngine.ErrorMessages)
          {
            // Each engine error is recorded as "message(line, column)".
            ErrorMessages.Add(error.error + "(" + error.line + ", " + error.column + ")");
          }
          return false;
        }
        // Set only on success; a failed compile leaves any assembly from an earlier successful
        // call in place.
        generatedAssembly = evalEngine.GeneratedAssembly;
        return true;
      }
      catch (Exception exc)
      {
        for (Exception ex = exc; ex != null; ex = ex.InnerException)
        {
          ErrorMessages.Add(ex.Message);
        }
        return false;
      }
    }

    /// <summary>
    /// Returns an empty string until Compile has succeeded, while AssemblyVersion returns null in
    /// that case.
    /// </summary>
    public string Version
    {
      get
      {
        string version = "";
        if (generatedAssembly != null)
        {
          AssemblyName generatedassemblyName = generatedAssembly.GetName();
          version = generatedassemblyName.Version.ToString();
        }
        return version;
      }
    }

    public System.Version AssemblyVersion
    {
      get
      {
        System.Version version = null;
        if (generatedAssembly != null)
        {
          AssemblyName generatedassemblyName = generatedAssembly.GetName();
          version = generatedassemblyName.Version;
        }
        return version;
      }
    }

    /// <summary>
    /// Maps the given language, not the instance's field, to a file extension; for example visualj
    /// gives "jsl", and unlisted values fall back to "cs".
    /// </summary>
    public string dotNetFileExtension(LanguageType languageType)
    {
      string fileExtension = "";
      switch (languageType)
      {
        case LanguageType.csharp:
          fileExtension = "cs";
          break;
        case LanguageType.jscript:
          fileExtension = "js";
          break;
        case LanguageType.visualbasic:
          fileExtension = "vb";
          break;
        case LanguageType.visualj:
          fileExtension = "jsl";
          break;
        case LanguageType.managedc:
          fileExtension = "cpp";
          break;
        default:
          fileExtension = "cs";
          break;
      }

      return fileExtension;
    }

    public void Save(string FilePath)
    {
      try
      {
        // Passing false overwrites an existing file instead of appending to it.
        StreamWriter writer = new StreamWriter(FilePath, false);
        writer.AutoFlush = true;
        writer.Write(commonCode);
        writer.Close();
      }
      catch (Exception exc)
      {
        for (Exception ex = exc; ex != null; ex = ex.InnerException)
        {
          ErrorMessages.Add(ex.Message);
        }
      }
    }

    /// <summary>
    /// These wrappers pair a key column with its table for GetMaxPK.
    /// </summary>
    public static int GetMaxPKProperty()
    {
      return GetMaxPK("PKProperty", "CFieldsProperty");
    }

    public static int GetMaxPKTable()
    {
      return GetMaxPK("PKTable", "CFieldsTable");
    }

    public static int GetMaxPKTableColumn()
    {
      return GetMaxPK("PKColumn", "CFieldsTableColumn");
    }

    public static int GetMaxPKPropertyList()
    {
      return GetMaxPK("PKPropertyList", "CFieldsPropertyList");
    }

    public static int GetMaxPKValueList()
    {
      return GetMaxPK("PKValueList", "CFieldsValueList");
    }

    /// <summary>
    /// Returns -1 on any failure. An empty table is one such case: MAX yields DBNull, whose text is
    /// empty, so int.Parse throws, the message is recorded and -1 comes back.
    /// </summary>
    public static int GetMaxPK(string PrimaryKey, string TableName)
    {
      int Id = -1;
      // Uses the shared DataAccessComponent connection string; the finally block closes the
      // connection whether the query succeeds or not.
      SqlConnection conn = new SqlConnection(DataAccessComponent.ConnectionString);
      try
      {
        string sql = "SELECT MAX(" + PrimaryKey + ") FROM " + TableName;
        SqlCommand cmd = new SqlCommand(sql, conn);
        conn.Open();
        object intResult = cmd.ExecuteScalar();
        Id = int.Parse(intResult.ToString());
      }
      catch (Exception exc)
      {
        for (Exception ex = exc; ex != null; ex = ex.InnerException)
        {
          ErrorMessages.Add(ex.Message);
        }
      }
      finally
      {
        conn.Close();
      }
      return Id;
    }

    public string ConnectionString
    {
      get
      {
        return DataAccessComponent.ConnectionString;
      }
    }

    /// <summary>
    /// Setting this lets a caller compile or save code without running a transform.
    /// </summary>
    public string CommonCode
    {
      get
      {
        return commonCode;
      }
      set
      {
        commonCode = value;
      }
    }

  }
}
