/*
 * Integration tests that run the generator and helper against the sample database. They cover
 * table and custom-field structure as XML, generating and compiling from the database, the
 * highest-key queries and the listing of tables and views. Each structure test also runs a failing
 * call and then good calls on a one-connection pool, so a failure path that held on to its
 * connection would make the later calls time out. Tests that read the static ErrorMessages clear
 * it first.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml;
using Framework.DACCreator;
using Framework.DataAccess;
using Xunit;

namespace Framework.Tests
{
  /// <summary>
  /// Needs the SQL Server stand-in and the sample data that stubs/start loads.
  /// </summary>
  public class DatabaseTests
  {
    /// <summary>
    /// Runs the calls on a pool of its own that holds one connection, so a call that keeps its
    /// connection makes the next one wait in vain.
    /// </summary>
    static void WithOneConnection(string pool, Action calls)
    {
      string connectionString = DataAccessComponent.ConnectionString;
      // Application Name makes the connection string differ from every other test's, so SqlClient
      // gives it its own pool. Connect Timeout=2 bounds the wait for that single connection, so a
      // held connection shows as a quick exception rather than a hang.
      DataAccessComponent.ConnectionString += ";Max Pool Size=1;Connect Timeout=2;Application Name=" + pool;
      try
      {
        calls();
      }
      finally
      {
        // ConnectionString is static and read by every later call, so it is put back even when the
        // calls throw.
        DataAccessComponent.ConnectionString = connectionString;
      }
    }

    [Fact]
    public void GetTableStructureMarksPrimaryKey()
    {
      CommonGenerator.ErrorMessages.Clear();
      XmlDocument doc = new CommonGenerator("Employees").GetTableStructure();
      // The sample Employees table has four columns, and only EmployeeID is marked
      // primary_key='1'.
      Assert.Equal(4, doc.SelectNodes("/table[@name='Employees']/column").Count);
      Assert.Equal("EmployeeID", doc.SelectSingleNode("//column[@primary_key='1']/@name").Value);
      Assert.Equal("datetime", doc.SelectSingleNode("//column[@name='HireDate']/@type").Value);
      Assert.Empty(CommonGenerator.ErrorMessages);

      // An unknown table gives a document with no root element and records an error.
      Assert.Null(new CommonGenerator("Missing").GetTableStructure().DocumentElement);
      Assert.NotEmpty(CommonGenerator.ErrorMessages);

      // The failing call runs first; if it kept its connection, the next GetTableStructure would
      // wait past the two-second timeout.
      WithOneConnection("structure", () =>
      {
        new CommonGenerator("Missing").GetTableStructure();
        new CommonGenerator("Employees").GetTableStructure();
        Assert.NotNull(new CommonGenerator("Employees").GetTableStructure().DocumentElement);
      });
    }

    [Fact]
    public void GetTableCustomFieldsStructure()
    {
      CommonGenerator.ErrorMessages.Clear();
      XmlDocument doc = new CommonGenerator("Employees").GetTableCustomFieldsStructure();
      Assert.Equal("1.0.0.3", doc.DocumentElement.GetAttribute("dll_version"));
      Assert.Equal("int", doc.SelectSingleNode("//property[@name='Age']/@type").Value);
      Assert.Equal(2, doc.SelectNodes("//property").Count);

      // For custom fields an unknown table also gives an empty document, but unlike
      // GetTableStructure it records no error.
      Assert.Null(new CommonGenerator("Missing").GetTableCustomFieldsStructure().DocumentElement);
      Assert.Empty(CommonGenerator.ErrorMessages);

      // A name over 4000 characters goes to the server in the PLP form, and is too long there.
      Assert.Null(new CommonGenerator(new string('x', 4001)).GetTableCustomFieldsStructure().DocumentElement);
      // The recorded message names the procedure parameter pTableName.
      Assert.Contains(CommonGenerator.ErrorMessages.ToArray(), m => ((string)m).Contains("pTableName"));

      WithOneConnection("custom fields", () =>
      {
        new CommonGenerator(new string('x', 4001)).GetTableCustomFieldsStructure();
        new CommonGenerator("Employees").GetTableCustomFieldsStructure();
        Assert.NotNull(new CommonGenerator("Employees").GetTableCustomFieldsStructure().DocumentElement);
      });
    }

    [Fact]
    public void GenerateFromDatabase()
    {
      CommonGenerator generator = new CommonGenerator("Employees");
      generator.GenerateDAC();
      Assert.Contains("public decimal Salary;", generator.CommonCode);

      CommonGenerator custom = new CommonGenerator("Employees");
      custom.GenerateCustomDAC(true);
      Assert.True(custom.Compile(GeneratorTests.NewPath("dll"), GeneratorTests.References()));
      Assert.Equal("1.0.0.4", custom.Version);
    }

    [Fact]
    public void GetMaxPK()
    {
      CommonGenerator.ErrorMessages.Clear();
      // With the sample data the property key is 7, while the value list gives -1, the same value
      // GetMaxPK returns when its tables are missing.
      Assert.Equal(7, CommonGenerator.GetMaxPKProperty());
      Assert.Equal(-1, CommonGenerator.GetMaxPKValueList());
      Assert.Equal(-1, CommonGenerator.GetMaxPK("PKMissing", "CFieldsMissing"));
      Assert.Contains(CommonGenerator.ErrorMessages.ToArray(), m => ((string)m).Contains("CFieldsMissing"));
    }

    [Fact]
    public void GetTablesAndViews()
    {
      // Column 0 of each row is the table or view name.
      Func<DataTable, string[]> names = table => table.Rows.Cast<DataRow>().Select(row => (string)row[0]).ToArray();
      Assert.Contains("Employees", names(CommonHelper.GetBaseTables()));
      Assert.DoesNotContain("EmployeeNames", names(CommonHelper.GetBaseTables()));
      Assert.Contains("EmployeeNames", names(CommonHelper.GetViews()));
      Assert.DoesNotContain("Employees", names(CommonHelper.GetViews()));
      Assert.Contains("EmployeeNames", names(CommonHelper.GetTables()));
      Assert.Contains("Employees", names(CommonHelper.GetTables()));
    }
  }
}
