/*
 * Checks that CommonHelper finds the DAC types in a compiled dll, reads their table and
 * primary-key attributes by path or by type, and converts bytes to a string one byte per
 * character.
 */
using System;
using System.Collections;
using Framework.DACCreator;
using Xunit;

namespace Framework.Tests
{
  public class HelperTests
  {
    [Fact]
    public void DACListAndAttributesByPath()
    {
      string path = GeneratorTests.CompileStructure();
      ArrayList list = CommonHelper.InitializeDACList(path);
      Assert.Single(list);
      Assert.Equal("Employees", ((Type)list[0]).Name);
      Assert.Equal("Employees", CommonHelper.GetDACTableName(path, "Employees"));
      Assert.Equal("EmployeeID", CommonHelper.GetPrimaryKey(path, "Employees"));
      // An unknown class name gives an empty string, not null or an exception.
      Assert.Equal("", CommonHelper.GetPrimaryKey(path, "Missing"));
    }

    [Fact]
    public void DACListAndAttributesByType()
    {
      Type type = (Type)CommonHelper.InitializeDACList(GeneratorTests.CompileStructure())[0];
      // Given a type, InitializeDACList returns a list holding just that type.
      Assert.Equal(new object[] { type }, CommonHelper.InitializeDACList(type).ToArray());
      Assert.Equal("Employees", CommonHelper.GetDACTableName(type, "Employees"));
      Assert.Equal("EmployeeID", CommonHelper.GetPrimaryKey(type, "Employees"));
    }

    [Fact]
    public void BuildStringMapsEachByte()
    {
      // Start 1, count 3 takes bytes 98, 99 and 233, and each becomes the character with the same
      // code, so 233 gives é.
      Assert.Equal("bc\u00e9", CommonHelper.BuildString(new byte[] { 97, 98, 99, 233, 100 }, 1, 3));
    }
  }
}
