/*
 * Tests of code generation and compilation that need no database: each generator is given its
 * structure as XML, or is given source directly, and compiles to a fresh temp dll. The helpers
 * here (Structure, NewPath, References and CompileStructure) are shared with the other test
 * classes.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using Framework.DACCreator;
using DotNetScripting;
using Xunit;

// CommonGenerator.ErrorMessages is static, so tests that read it must not run beside others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Framework.Tests
{
  public class GeneratorTests
  {
    /// <summary>
    /// Same shape that GetTableStructure returns from the database: one column element per column,
    /// with name, type and a 0/1 primary_key flag, and EmployeeID as the key.
    /// </summary>
    public const string Structure = "<table name=\"Employees\"><column name=\"EmployeeID\" type=\"int\" primary_key=\"1\"/>"
      + "<column name=\"LastName\" type=\"varchar\" primary_key=\"0\"/><column name=\"HireDate\" type=\"datetime\" primary_key=\"0\"/>"
      + "<column name=\"Salary\" type=\"decimal\" primary_key=\"0\"/></table>";

    public static XmlDocument Load(string xml)
    {
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(xml);
      return doc;
    }

    public static string NewPath(string extension)
    {
      // A Guid in "N" form is 32 hex digits with no hyphens, so every call gives a new temp file
      // and compiled dlls never overwrite each other.
      return Path.Combine(Path.GetTempPath(), "dac" + Guid.NewGuid().ToString("N") + "." + extension);
    }

    public static ArrayList References()
    {
      return new ArrayList(new string[] { "System.dll", typeof(CommonGenerator).Assembly.Location });
    }

    /// <summary>
    /// Generates the DAC of Structure and compiles it to a new dll, whose path it returns.
    /// </summary>
    public static string CompileStructure()
    {
      // Passing the structure document makes the generated code follow Structure instead of a
      // table read from the database.
      CommonGenerator generator = new CommonGenerator("Employees", Load(Structure));
      generator.GenerateDAC();
      string path = NewPath("dll");
      Assert.True(generator.Compile(path, References()));
      return path;
    }

    [Fact]
    public void GenerateDACWritesOneFieldPerColumn()
    {
      CommonGenerator generator = new CommonGenerator("Employees", Load(Structure));
      generator.GenerateDAC();
      // Between them these asserts fix the type mapping: int to int, varchar to string, datetime
      // to DateTime and decimal to decimal.
      Assert.Contains("[TableName(\"Employees\")]", generator.CommonCode);
      Assert.Contains("[PrimaryKey(\"EmployeeID\")]", generator.CommonCode);
      Assert.Contains("public class Employees : DataAccessComponent", generator.CommonCode);
      Assert.Contains("public int EmployeeID;", generator.CommonCode);
      Assert.Contains("public string LastName;", generator.CommonCode);
      Assert.Contains("public DateTime HireDate;", generator.CommonCode);
      Assert.Contains("public decimal Salary;", generator.CommonCode);
    }

    [Fact]
    public void GenerateWithoutRootElementRecordsError()
    {
      CommonGenerator.ErrorMessages.Clear();
      XmlDocument noRoot = new XmlDocument();
      noRoot.AppendChild(noRoot.CreateComment("no root element"));
      CommonGenerator generator = new CommonGenerator("Employees", noRoot);
      // Preset so the assert below shows that a failed GenerateDAC empties CommonCode instead of
      // leaving the old text.
      generator.CommonCode = "old";
      generator.GenerateDAC();
      Assert.Equal("", generator.CommonCode);
      Assert.NotEmpty(CommonGenerator.ErrorMessages);
    }

    [Theory]
    [InlineData("1.0.0.3", "1.0.0.4")]
    [InlineData("1.0.0.x", "1.0.0.1")]
    public void GenerateCustomDACIncrementsRevision(string dllVersion, string expected)
    {
      CommonGenerator generator = new CommonGenerator("Employees", Load("<table name=\"Employees\" dll_version=\""
        + dllVersion + "\"><property name=\"Nickname\" type=\"string\"/><property name=\"Age\" type=\"int\"/></table>"));
      generator.GenerateCustomDAC(true);
      Assert.Contains("public int Age;", generator.CommonCode);
      Assert.True(generator.Compile(NewPath("dll"), References()));
      Assert.Equal(expected, generator.Version);
      // AssemblyVersion is the Version string parsed, so both must agree.
      Assert.Equal(new Version(expected), generator.AssemblyVersion);
    }

    [Fact]
    public void CompileKeepsGeneratedAssembly()
    {
      CommonGenerator generator = new CommonGenerator("Employees", Load(Structure));
      generator.GenerateDAC();
      string path = NewPath("dll");
      Assert.True(generator.Compile(path, References()));
      // The generated class is placed in the Framework.DataAccess namespace.
      Assert.NotNull(generator.GeneratedAssembly.GetType("Framework.DataAccess.Employees"));
      Assert.True(File.Exists(path));
    }

    [Fact]
    public void CompileErrorIsRecordedWithPosition()
    {
      CommonGenerator.ErrorMessages.Clear();
      // This constructor takes only a language, so CommonCode is set by hand instead of generated.
      CommonGenerator generator = new CommonGenerator("Employees", LanguageType.csharp);
      generator.CommonCode = "public class Broken\n{\n  int x = ;\n}\n";
      Assert.False(generator.Compile(NewPath("dll"), References()));
      Assert.Null(generator.GeneratedAssembly);
      Assert.Contains(CommonGenerator.ErrorMessages.ToArray(), m => ((string)m).Contains("(3, "));
    }

    [Fact]
    public void SaveWritesCommonCode()
    {
      CommonGenerator generator = new CommonGenerator("Employees", Load(Structure));
      generator.GenerateDAC();
      string path = NewPath(generator.dotNetFileExtension(LanguageType.csharp));
      generator.Save(path);
      Assert.EndsWith(".cs", path);
      // Save writes CommonCode unchanged.
      Assert.Equal(generator.CommonCode, File.ReadAllText(path));
    }
  }
}
