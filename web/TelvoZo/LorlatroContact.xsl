<?xml version="1.0" encoding="utf-8"?>
<!-- TelvoZo: the card of the contact whose row id is alxdcontactkey (xsllink2). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html"/>
  <xsl:param name="alxdcontactkey"/>
  <xsl:param name="alxdusername"/>
  <xsl:template match="/">
    <xsl:for-each select="TelvoZo/LorlatroRows/LorlatroRow[@id = $alxdcontactkey]">
      <div class="telvozoCard">
        <h3><xsl:value-of select="name"/></h3>
        <table>
          <tr><td>Должность:</td><td><xsl:value-of select="title"/></td></tr>
          <tr><td>Отдел:</td><td><xsl:value-of select="department"/></td></tr>
          <tr><td>Телефон:</td><td><xsl:value-of select="telephoneNumber"/></td></tr>
          <tr><td>Мобильный:</td><td><xsl:value-of select="mobile"/></td></tr>
          <tr><td>E-mail:</td><td><a href="mailto:{mail}"><xsl:value-of select="mail"/></a></td></tr>
          <tr><td>Кабинет:</td><td><xsl:value-of select="physicalDeliveryOfficeName"/></td></tr>
          <tr><td>Описание:</td><td><xsl:value-of select="description"/></td></tr>
          <tr><td>Логин:</td><td><xsl:value-of select="sAMAccountName"/></td></tr>
        </table>
      </div>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
