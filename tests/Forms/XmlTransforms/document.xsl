<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text"/>
  <xsl:template match="/"><xsl:value-of select="document('NorrevikRules')/NorrevikRules/@version"/>|<xsl:value-of select="count(document('orders.xml')//order)"/></xsl:template>
</xsl:stylesheet>
