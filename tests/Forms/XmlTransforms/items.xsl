<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:my="http://schemas.microsoft.com/office/infopath/2003/myXSD/2026-12-18T00:00:00">
  <xsl:output method="text"/>
  <xsl:template match="my:Row"><xsl:value-of select="my:Item"/>;</xsl:template>
  <xsl:template match="text()"/>
</xsl:stylesheet>
