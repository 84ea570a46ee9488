<?xml version="1.0" encoding="utf-8"?>
<!-- Gives the log4net configuration that SystemLogger loads: one file a process under the
     logDir property, in the single-line layout. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="yes" />
  <xsl:template match="/">
    <log4net>
      <appender name="FileAppender" type="log4net.Appender.FileAppender">
        <file type="log4net.Util.PatternString" value="%property{{logDir}}/%appdomain.log" />
        <appendToFile value="true" />
        <lockingModel type="log4net.Appender.FileAppender+MinimalLock" />
        <layout type="Logging.SingleLinePatternLayout, Logging">
          <conversionPattern value="%date [%thread] %level %logger %source %singleline%newline" />
        </layout>
      </appender>
      <root>
        <appender-ref ref="FileAppender" />
      </root>
    </log4net>
  </xsl:template>
</xsl:stylesheet>
