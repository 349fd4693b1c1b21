<?xml version="1.0" encoding="utf-8"?>
<!-- Writes the custom-fields assembly for <table name="..." dll_version="..."><property name="..." type="C# type"/></table>.
     CommonGenerator sets the text of the parameter "revision"; the output may hold no less-than,
     greater-than or ampersand: GenerateCustomDAC writes it through an XmlTextWriter. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text"/>
  <xsl:param name="revision">0</xsl:param>

  <xsl:template match="/">
    <xsl:apply-templates select="table"/>
  </xsl:template>

  <xsl:template match="table">
    <xsl:text>using System;
using System.Reflection;
using Framework.FieldTypes;

[assembly: AssemblyVersion("1.0.0.</xsl:text><xsl:value-of select="$revision"/><xsl:text>")]

namespace Framework.CustomFields
{
  [TableName("</xsl:text><xsl:value-of select="@name"/><xsl:text>")]
  public class </xsl:text><xsl:value-of select="@name"/><xsl:text>
  {
</xsl:text>
    <xsl:for-each select="property">
      <xsl:text>    public </xsl:text><xsl:value-of select="@type"/><xsl:value-of select="concat(' ', @name)"/><xsl:text>;
</xsl:text>
    </xsl:for-each>
    <xsl:text>  }
}
</xsl:text>
  </xsl:template>
</xsl:stylesheet>
