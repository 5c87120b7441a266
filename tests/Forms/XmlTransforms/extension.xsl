<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:xdMath="http://schemas.microsoft.com/office/infopath/2003/xslt/Math">
  <xsl:output method="text"/>
  <xsl:template match="/"><xsl:value-of select="xdMath:Avg(//*[local-name() = 'Amount'])"/></xsl:template>
</xsl:stylesheet>
