/*
 * Adds a Native extension to Serilog's sink configuration that registers a shared NativeLogger as
 * a sink. If an output template is given, it first sets that logger's text formatter from the
 * template.
 */
using System;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Formatting.Display;

namespace EvteTo.Deem.Common.Logging;

public static class LoggerConfigurationExtension
{
   public static NativeLogger NativeLoggerInstance { get; set; }

   public static LoggerConfiguration Native(this LoggerSinkConfiguration loggerConfiguration, string outputTemplate, IFormatProvider formatProvider = null)
   {
      // Returns null rather than a configuration when NativeLoggerInstance was never assigned, so
      // set it before calling and handle a null result.
      if (NativeLoggerInstance == null)
      {
         return null;
      }

      if (outputTemplate != null)
      {
         // The formatter is stored on the shared static instance, so a later call with another
         // template replaces it for every pipeline using that sink.
         NativeLoggerInstance.TextFormatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);
      }

      return loggerConfiguration.Sink(NativeLoggerInstance);
   }
}
