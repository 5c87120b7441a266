<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:my="http://schemas.microsoft.com/office/infopath/2003/myXSD/2026-12-18T00:00:00" xmlns:xd="http://schemas.microsoft.com/office/infopath/2003">
  <xsl:output method="html" indent="no"/>
  <xsl:template match="my:myFields">
    <html><body>
      <div>Customer: <span xd:binding="my:Customer"><xsl:value-of select="my:Customer"/></span></div>
      <table><xsl:for-each select="my:Rows/my:Row"><tr><td><xsl:value-of select="my:Item"/></td><td><xsl:value-of select="my:Amount"/></td></tr></xsl:for-each></table>
    </body></html>
  </xsl:template>
</xsl:stylesheet>
