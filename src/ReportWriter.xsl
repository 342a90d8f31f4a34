<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a report document (Report/Tables/Table with Headings and Rows) into a plain HTML page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>

  <xsl:template match="/Report">
    <html>
      <head><title><xsl:value-of select="@name"/></title></head>
      <body>
        <h1><xsl:value-of select="@name"/></h1>
        <p><xsl:value-of select="concat(@date, ' ', @raceName, ' ', @class)"/></p>
        <p>
          <xsl:value-of select="concat('Course: ', @courseLat, ' ', @courseLon)"/>
          <xsl:if test="@windBearing or @windSpeed">
            <xsl:value-of select="concat('. Wind: ', @windBearing, ' ', @windSpeed)"/>
          </xsl:if>
        </p>
        <xsl:apply-templates select="Tables/Table"/>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="Table">
    <h2><xsl:value-of select="@title"/></h2>
    <p><xsl:value-of select="@desc"/></p>
    <table border="1">
      <tr>
        <xsl:for-each select="Headings/Heading">
          <th align="{@align}"><xsl:value-of select="."/></th>
        </xsl:for-each>
      </tr>
      <xsl:for-each select="Rows/Row">
        <tr>
          <xsl:for-each select="Cell">
            <td align="{@align}"><xsl:value-of select="."/></td>
          </xsl:for-each>
        </tr>
      </xsl:for-each>
    </table>
  </xsl:template>
</xsl:stylesheet>
