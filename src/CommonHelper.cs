using System;
using System.Data;
using System.Collections;
using System.Reflection;
using System.Text;
using Framework.FieldTypes;
using Framework.DataAccess;

namespace Framework.DACCreator
{
  /// <summary>
  /// Provide static methods for work with Metadata.
  /// </summary>
  /// <Example>
  /// <B>1. Method InitializeDACList.</B><BR />
  /// Display in ListBox control (listBoxDAC) the name of class (DAC) for business-entities values store 
  /// (Mycompany.Classdir.DataAccessComponent.bEmployees, <A href="../html/T_MyCompany_DataAccess_bEmployees.htm">Discussion.</A>).<P />
  /// Example for ASP.NET: <BR />
	/// <br />       foreach (Type t in CommonHelper.InitializeDACList(typeof(MyCompany.DataAccess.bEmployees)))
	/// <br />          listBoxDAC.Items.Add(t.Name);
  /// </Example>
  public class CommonHelper
  {
    /// <summary>
    /// DAC - classes list initialization.
    /// </summary>
    /// <Example>Display in ListBox control (listBoxDAC) the name of class (DAC) for business-entities values store (Mycompany.Classdir.DataAccessComponent.bEmployees, <A href="../html/T_MyCompany_DataAccess_bEmployees.htm">Discussion.</A>): <P />
    /// foreach (Type t in CommonHelper.InitializeDACList(typeof(MyCompany.DataAccess.bEmployees)))<BR />listBoxDAC.Items.Add(t.Name);</Example>
    /// <Param name="type">typeof for class, included in same assembly(assembly), where need search(reflection).</Param>
    /// <returns>ArrayList of found types for which TableNameAttribute property defined (value not empty).</returns>
    /// <remarks>Are taken in the account all types (including private).</remarks>
    public static ArrayList InitializeDACList(Type type)
    {
      ArrayList list = new ArrayList();
      Type tableNameAttributeType = typeof(Framework.FieldTypes.TableNameAttribute);
      Assembly tAssembly = Assembly.GetAssembly(type);
      Assembly attributeAssembly = Assembly.GetAssembly(tableNameAttributeType);
      Type[] at = attributeAssembly.GetTypes();
      Type attributeType = null;
      // The attribute type is looked up by name, ignoring case, in the assembly that defines
      // TableNameAttribute; if none matches attributeType stays null and GetCustomAttributes throws.
      foreach (Type t in at)
        if (t.Name.ToLower() == "TableNameAttribute".ToLower())
        {
          attributeType = t;
          break;
        }
      foreach (Type t in tAssembly.GetTypes())
      {
        object[] obj = t.GetCustomAttributes(attributeType, false);
        string sTable = null;
        if (obj.Length > 0)
        {
          // Only the first matching attribute is read; its Description property is assumed to
          // exist and be non-null.
          object objAttr = obj.GetValue(0);
          sTable = objAttr.GetType().GetProperty("Description").
            GetValue(objAttr, null).ToString();
        }
        if ((sTable != null) && (sTable.Trim().Length > 0))
          list.Add(t);
      }
      return list;
    }

    /// <summary>
    /// DAC - classes list initialization.
    /// </summary>
    /// <Example>string path = @"c:\MyCompany.DataAccess.dll";<BR />foreach (Type t in CommonHelper.InitializeDACList(path))<BR />Response.Write(t.Name + "\n\rTableName: " + CommonHelper.GetDACTableName(path, t.Name) + "\n\r");</Example>
    /// <Param name="assemblyName">Path to assembly for search.</Param>
    /// <returns>ArrayList of found types for which TableNameAttribute property defined (value not empty).</returns>
    /// <remarks>Are taken in the account all types (including private).</remarks>
    public static ArrayList InitializeDACList(string assemblyName)
    {
      ArrayList list = new ArrayList();
      Type tableNameAttributeType = typeof(Framework.FieldTypes.TableNameAttribute);
      // LoadFrom loads the file into the current application domain, where it stays for the life
      // of the process.
      Assembly tAssembly = Assembly.LoadFrom(assemblyName);
      Assembly attributeAssembly = Assembly.GetAssembly(tableNameAttributeType);
      Type[] at = attributeAssembly.GetTypes();
      Type attributeType = null;
      foreach (Type t in at)
        if (t.Name.ToLower() == "TableNameAttribute".ToLower())
        {
          attributeType = t;
          break;
        }
      foreach (Type t in tAssembly.GetTypes())
      {
        object[] obj = t.GetCustomAttributes(attributeType, false);
        string sTable = null;
        if (obj.Length > 0)
        {
          object objAttr = obj.GetValue(0);
          sTable = objAttr.GetType().GetProperty("Description").
            GetValue(objAttr, null).ToString();
        }
        if ((sTable != null) && (sTable.Trim().Length > 0))
          list.Add(t);
      }
      return list;
    }

    private static DataTable GetTables(string filter)
    {
      DataTable dataTable=new DataTable();
      DataAccessComponent dac=new DataAccessComponent();
      // The filter is put into the SQL text as a LIKE pattern, so a quote in it breaks the query;
      // a blank filter lists tables and views alike.
      if(filter.Trim()!=String.Empty)
        dataTable = dac.ReadAll("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE LIKE '"+ filter + "'");
      else
        dataTable = dac.ReadAll("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES");

      return dataTable;
    }

    public static DataTable GetTables()
    {
      return GetTables("");
    }

    public static DataTable GetBaseTables()
    {
      return GetTables("BASE TABLE");
    }

    public static DataTable GetViews()
    {
      return GetTables("VIEW");
    }

    public static string GetPrimaryKey(string assemblyName, string sType)
    {
      Assembly tAssembly = Assembly.LoadFrom(assemblyName);
      return GetAttributeValue(tAssembly,sType, typeof(Framework.FieldTypes.PrimaryKeyAttribute));
    }

    public static string GetPrimaryKey(Type DACType, string sType)
    {
      Assembly tAssembly = Assembly.GetAssembly(DACType);
      return GetAttributeValue(tAssembly,sType, typeof(Framework.FieldTypes.PrimaryKeyAttribute));
    }

    public static string GetDACTableName(string assemblyName, string sType)
    {
      Assembly tAssembly = Assembly.LoadFrom(assemblyName);
      return GetAttributeValue(tAssembly,sType, typeof(Framework.FieldTypes.TableNameAttribute));      
    }

    public static string GetDACTableName(Type DACType, string sType)
    {
      Assembly tAssembly = Assembly.GetAssembly(DACType);
      return GetAttributeValue(tAssembly,sType, typeof(Framework.FieldTypes.TableNameAttribute));      
    }

    /// <summary>
    /// Returns the ToString of the first attribute of the given type on the first type whose short
    /// name matches, case sensitive; when no type or attribute matches, the result is empty.
    /// </summary>
    private static string GetAttributeValue(Assembly assembly, string sType, Type attributeType)
    {
      Type[] types = assembly.GetTypes();
      // A name shared by types in different namespaces keeps the search going past a match without
      // the attribute, so a later type of the same name can still answer.
      foreach (Type t in types)
        if (t.Name == sType)
        {
          object[] res = t.GetCustomAttributes(attributeType, false);
          if (res.Length > 0)
          {
            return res[0].ToString();
          }
        }
      return string.Empty;
    }

    /// <summary>
    /// Turns each byte into the char with the same code, so only values 0 to 255 map one to one;
    /// the range offset to offset+count must lie inside the array.
    /// </summary>
    public static string BuildString(byte[] bytes, int offset, int count)
		{
			int pos;
			StringBuilder sb = new StringBuilder("", (offset+count));
			for (pos=offset; pos<(offset+count); pos++)
				sb.Append(((char)bytes[pos]).ToString());							
			return sb.ToString();
		}
  }
}
