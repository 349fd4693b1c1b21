/*
 * Drives the DAC generator end to end for one table. It prints the table's structure as XML,
 * generates the DAC source, saves it as a .cs file, compiles it to a dll and lists the DAC types
 * in that dll with their table and primary key. A second generator builds and compiles the
 * custom-fields assembly. It then prints the database's tables, base tables and views and the
 * highest-key results. Last come all error messages collected along the way.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using Framework.DACCreator;
using DotNetScripting;

namespace Example
{
  /// <summary>
  /// Runs every job of the library for the table named on the command line, printing each result.
  /// </summary>
  public class Program
  {
    public static void Main(string[] args)
    {
      // With no argument the sample table Employees is used, so the saved file is Employees.cs and
      // the dll Employees.dll in the working directory.
      string tableName = args.Length > 0 ? args[0] : "Employees";
      CommonGenerator generator = new CommonGenerator(tableName);
      Console.WriteLine("Structure: " + generator.GetTableStructure().OuterXml);

      generator.GenerateDAC();
      string sourcePath = tableName + "." + generator.dotNetFileExtension(LanguageType.csharp);
      generator.Save(sourcePath);
      Console.WriteLine("Saved " + sourcePath + ":");
      Console.WriteLine(generator.CommonCode);

      // The same reference list serves both compilations: System plus the assembly that holds
      // CommonGenerator.
      ArrayList references = new ArrayList(new string[] { "System.dll", typeof(CommonGenerator).Assembly.Location });
      string assemblyPath = Path.GetFullPath(tableName + ".dll");
      generator.Compile(assemblyPath, references);
      Console.WriteLine("Compiled " + assemblyPath + ", version " + generator.Version);
      foreach (Type type in CommonHelper.InitializeDACList(assemblyPath))
      {
        Console.WriteLine("DAC " + type.FullName + ": table " + CommonHelper.GetDACTableName(assemblyPath, type.Name)
          + ", primary key " + CommonHelper.GetPrimaryKey(assemblyPath, type.Name));
      }

      CommonGenerator custom = new CommonGenerator(tableName);
      custom.GenerateCustomDAC(true);
      custom.Compile(Path.GetFullPath(tableName + "CustomFields.dll"), references);
      Console.WriteLine("Custom fields assembly, new version " + custom.Version);

      string[] titles = { "Tables", "Base tables", "Views" };
      DataTable[] lists = { CommonHelper.GetTables(), CommonHelper.GetBaseTables(), CommonHelper.GetViews() };
      for (int i = 0; i < lists.Length; i++)
      {
        Console.Write(titles[i] + ":");
        // Column 0 of each row holds the table or view name.
        foreach (DataRow row in lists[i].Rows) Console.Write(" " + row[0]);
        Console.WriteLine();
      }

      Console.WriteLine("Highest keys: table " + CommonGenerator.GetMaxPKTable() + ", column " + CommonGenerator.GetMaxPKTableColumn()
        + ", property " + CommonGenerator.GetMaxPKProperty() + ", property list " + CommonGenerator.GetMaxPKPropertyList()
        + ", value list " + CommonGenerator.GetMaxPKValueList());

      // ErrorMessages is static and nothing above clears it, so this prints the errors of every
      // step of this run together.
      foreach (string message in CommonGenerator.ErrorMessages)
      {
        Console.WriteLine("Error: " + message);
      }
    }
  }
}
