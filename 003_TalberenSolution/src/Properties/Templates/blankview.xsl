<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="no"/>
  <xsl:template match="/">
    <html>
      <head>
        <meta http-equiv="Content-Type" content="text/html"/>
      </head>
      <body>
        <div><object classid="clsid:b2f90dda-f8b7-4cb1-8b37-84bcc121b79b"><param NAME="FormViewId" VALUE="{{FormViewId}}"/><param NAME="Layout" VALUE="{{Layout}}"/></object>Form Views</div>
        <div>Blank View</div>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
