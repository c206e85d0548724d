<?xml version="1.0" encoding="utf-8"?>
<!-- The admin page's process table (AdminContentsControl): the rows of the DataTable's XML, one column per field of the
     first row. Read from the configuration's ZenteVexConfigDirectory. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/*">
    <xsl:variable name="columns" select="*[*][1]/*" />
    <table class="sv-admin-detail" width="100%" cellpadding="2" cellspacing="0">
      <tr>
        <xsl:for-each select="$columns"><th class="sv-vh2"><xsl:value-of select="local-name()" /></th></xsl:for-each>
      </tr>
      <xsl:for-each select="*[*]">
        <xsl:variable name="row" select="." />
        <tr>
          <xsl:for-each select="$columns">
            <xsl:variable name="name" select="local-name()" />
            <td class="ms-vb2"><xsl:value-of select="$row/*[local-name() = $name]" /></td>
          </xsl:for-each>
        </tr>
      </xsl:for-each>
    </table>
  </xsl:template>
</xsl:stylesheet>
