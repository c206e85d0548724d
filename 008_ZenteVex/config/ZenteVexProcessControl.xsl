<?xml version="1.0" encoding="utf-8"?>
<!-- The process control of a printed or archived form: the process XML (process, activities, transitions, comments) as
     nested tables, one row per element with its attributes and text. Read from the configuration's
     ZenteVexConfigDirectory (key ProcessControlXsl). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:template match="/">
    <table class="sv-process-control" width="100%" cellpadding="2" cellspacing="0"><xsl:apply-templates select="*" /></table>
  </xsl:template>
  <xsl:template match="*">
    <tr>
      <th class="sv-vh2" align="left" valign="top"><xsl:value-of select="local-name()" /></th>
      <td class="ms-vb2">
        <xsl:for-each select="@*"><xsl:value-of select="local-name()" />: <xsl:value-of select="." /><br /></xsl:for-each>
        <xsl:value-of select="text()" />
        <xsl:if test="*"><table width="100%" cellpadding="2" cellspacing="0"><xsl:apply-templates select="*" /></table></xsl:if>
      </td>
    </tr>
  </xsl:template>
</xsl:stylesheet>
