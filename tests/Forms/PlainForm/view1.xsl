<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:my="http://schemas.microsoft.com/office/infopath/2003/myXSD/2026-12-18T00:00:00">
  <xsl:template match="my:myFields"><html><body><xsl:value-of select="my:Name"/></body></html></xsl:template>
</xsl:stylesheet>
