<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:my="http://schemas.microsoft.com/office/infopath/2003/myXSD/2026-12-18T00:00:00">
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <xsl:template match="@* | node()"><xsl:copy><xsl:apply-templates select="@* | node()"/></xsl:copy></xsl:template>
  <xsl:template match="my:myFields"><xsl:copy><xsl:apply-templates select="@* | node()"/><my:Archive>upgraded</my:Archive></xsl:copy></xsl:template>
</xsl:stylesheet>
