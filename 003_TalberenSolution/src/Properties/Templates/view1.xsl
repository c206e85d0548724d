<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:my="http://schemas.microsoft.com/office/infopath/2003/myXSD/{{HyphenDate}}" xmlns:xd="http://schemas.microsoft.com/office/infopath/2003">
  <xsl:output method="html" indent="no"/>
  <xsl:template match="my:myFields">
    <html>
      <head>
        <meta http-equiv="Content-Type" content="text/html"/>
      </head>
      <body>
        <div><object classid="clsid:b2f90dda-f8b7-4cb1-8b37-84bcc121b79b"><param NAME="FormViewId" VALUE="{{FormViewId}}"/><param NAME="Layout" VALUE="{{Layout}}"/></object>Form Views</div>
        <div>View 1 ({{LOCALE}}, {{FORM_FACTOR}})</div>
        <div><span class="xdTextBox" xd:binding="my:field1" xd:xctname="PlainText"><xsl:value-of select="my:field1"/></span></div>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
