<?xml version="1.0" encoding="utf-8"?>
<!-- TelvoZo: the cache XML to the drop-down's items, every contact by name (xsllink3). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <xsl:template match="/">
    <items>
      <xsl:for-each select="TelvoZo/LorlatroRows/LorlatroRow">
        <xsl:sort select="name"/>
        <item text="{name}" value="{@id}"/>
      </xsl:for-each>
    </items>
  </xsl:template>
</xsl:stylesheet>
