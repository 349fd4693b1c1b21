<?xml version="1.0" encoding="utf-8"?>
<!-- Writes a C# DAC class for <table name="..."><column name="..." type="SQL type" primary_key="1|0"/></table>.
     The output may hold no less-than, greater-than or ampersand: GenerateDAC writes it through an XmlTextWriter. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text"/>

  <xsl:template match="/">
    <xsl:apply-templates select="table"/>
  </xsl:template>

  <xsl:template match="table">
    <xsl:text>using System;
using Framework.DataAccess;
using Framework.FieldTypes;

namespace Framework.DataAccess
{
  [TableName("</xsl:text><xsl:value-of select="@name"/><xsl:text>")]
  [PrimaryKey("</xsl:text><xsl:value-of select="column[@primary_key='1']/@name"/><xsl:text>")]
  public class </xsl:text><xsl:value-of select="@name"/><xsl:text> : DataAccessComponent
  {
</xsl:text>
    <xsl:for-each select="column">
      <xsl:text>    public </xsl:text>
      <xsl:choose>
        <xsl:when test="@type='int'">int</xsl:when>
        <xsl:when test="@type='decimal'">decimal</xsl:when>
        <xsl:when test="@type='datetime'">DateTime</xsl:when>
        <xsl:otherwise>string</xsl:otherwise>
      </xsl:choose>
      <xsl:value-of select="concat(' ', @name)"/><xsl:text>;
</xsl:text>
    </xsl:for-each>
    <xsl:text>  }
}
</xsl:text>
  </xsl:template>
</xsl:stylesheet>
