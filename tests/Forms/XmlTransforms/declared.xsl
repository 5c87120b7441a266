<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:my="http://schemas.microsoft.com/office/infopath/2003/myXSD/2026-12-18T00:00:00">
  <xsl:output method="xml"/>
  <xsl:template match="/"><wrapper><my:Count><xsl:value-of select="count(//my:Row)"/></my:Count></wrapper></xsl:template>
</xsl:stylesheet>
