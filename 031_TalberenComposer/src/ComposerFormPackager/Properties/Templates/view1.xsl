<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:my="http://schemas.microsoft.com/office/infopath/2003/myXSD/{{ColonDate}}" xmlns:xd="http://schemas.microsoft.com/office/infopath/2003">
  <xsl:output method="html" indent="no"/>
  <xsl:template match="my:myFields">
    <html>
      <head>
        <meta http-equiv="Content-Type" content="text/html"/>
      </head>
      <body>
        <div>{{CustomControls}}</div>
      </body>
    </html>
  </xsl:template>
  {{RepeatingCustomControls}}
  {{AttachmentCustomControls}}
</xsl:stylesheet>
