<?xml version="1.0" encoding="utf-8"?>
<!-- Same table as excel.xsl, with every cell formatted as text so that Excel keeps values
     such as document numbers or codes with leading zeros as they are. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes" />

  <xsl:template match="/root">
    <html>
      <head>
        <meta http-equiv="Content-Type" content="text/html; charset=utf-8" />
        <style>td { mso-number-format: "\@"; }</style>
      </head>
      <body>
        <table border="1">
          <tr>
            <xsl:for-each select="items[1]/*">
              <th><xsl:value-of select="local-name()" /></th>
            </xsl:for-each>
          </tr>
          <xsl:for-each select="items">
            <tr>
              <xsl:for-each select="*">
                <td><xsl:value-of select="." /></td>
              </xsl:for-each>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
