<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:my="http://schemas.microsoft.com/office/infopath/2003/myXSD/2026-12-18T00:00:00">
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <xsl:template match="/">
    <my:Summary><xsl:for-each select="//my:Row"><my:Line><xsl:value-of select="concat(my:Item, '=', my:Amount)"/></my:Line></xsl:for-each></my:Summary>
  </xsl:template>
</xsl:stylesheet>
