<?xml version="1.0" encoding="utf-8"?>
<!-- TelvoZo: the cache XML to the tree's nodes, grouped by the keys param0 and param1 (xsllink). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <xsl:param name="param0" select="'title'"/>
  <xsl:param name="param1" select="'department'"/>
  <xsl:param name="param2" select="'name'"/>
  <xsl:template match="/">
    <xsl:variable name="rows" select="TelvoZo/LorlatroRows/LorlatroRow"/>
    <nodes text="Справочник">
      <xsl:for-each select="$rows[not(*[name()=$param0] = preceding-sibling::LorlatroRow/*[name()=$param0])]">
        <xsl:sort select="*[name()=$param0]"/>
        <xsl:variable name="key0" select="string(*[name()=$param0])"/>
        <xsl:variable name="rows0" select="$rows[*[name()=$param0] = $key0]"/>
        <xsl:element name="{$param0}">
          <xsl:attribute name="text"><xsl:value-of select="$key0"/></xsl:attribute>
          <xsl:for-each select="$rows0[not(*[name()=$param1] = preceding-sibling::LorlatroRow[*[name()=$param0] = $key0]/*[name()=$param1])]">
            <xsl:sort select="*[name()=$param1]"/>
            <xsl:variable name="key1" select="string(*[name()=$param1])"/>
            <xsl:element name="{$param1}">
              <xsl:attribute name="text"><xsl:value-of select="$key1"/></xsl:attribute>
              <xsl:for-each select="$rows0[*[name()=$param1] = $key1]">
                <xsl:sort select="*[name()=$param2]"/>
                <xsl:element name="{$param2}">
                  <xsl:attribute name="text"><xsl:value-of select="*[name()=$param2]"/></xsl:attribute>
                  <xsl:attribute name="imageurl"/>
                  <xsl:attribute name="imagetooltip"/>
                  <xsl:attribute name="navigateurl">javascript:InvokeMethod('<xsl:value-of select="@id"/>','')</xsl:attribute>
                  <xsl:attribute name="tooltip"><xsl:value-of select="telephoneNumber"/></xsl:attribute>
                </xsl:element>
              </xsl:for-each>
            </xsl:element>
          </xsl:for-each>
        </xsl:element>
      </xsl:for-each>
    </nodes>
  </xsl:template>
</xsl:stylesheet>
