using System;
using System.ComponentModel;

namespace Framework.FieldTypes
{
  /// <summary>
  /// Names the database table that a DAC class stores; Description and ToString both give the name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class TableNameAttribute : DescriptionAttribute
  {
    public TableNameAttribute(string name) : base(name)
    {
    }

    public override string ToString()
    {
      return Description;
    }
  }

  /// <summary>
  /// Names the primary key column of a DAC class's table; ToString gives the name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class PrimaryKeyAttribute : DescriptionAttribute
  {
    public PrimaryKeyAttribute(string name) : base(name)
    {
    }

    public override string ToString()
    {
      return Description;
    }
  }
}
