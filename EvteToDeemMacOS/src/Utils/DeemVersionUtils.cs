/*
 * Answers version questions for the macOS agent: a fixed platform name, the OS product version
 * obtained by running sw_vers, and version strings read from attributes on the executing assembly.
 * GetFormattedVersionInfo gathers the assembly values into one indented JSON object through the
 * shared GetAttribute helper.
 */
using System.Collections.Generic;
using System.Reflection;
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using EvteTo.Deem.Common.Utils;

namespace EvteTo.Deem.MacOS.Utils
{
    /// <summary>
    /// Reports platform, OS and assembly version details for the macOS agent.
    /// </summary>
    public class DeemVersionUtils : IVersionUtils
    {
        private readonly ILogger<DeemVersionUtils> _logger;

        public DeemVersionUtils(ILogger<DeemVersionUtils> logger)
        {
            _logger = logger;
        }

        public string GetOSPlatform()
        {
            return "macos";
        }

        public string GetOSVersion()
        {
            try
            {
                var result = Cli.Wrap("/usr/bin/sw_vers")
                    .WithArguments("-productVersion")
                    .ExecuteBufferedAsync().Task.Result;
                // Only trailing newline characters are trimmed; for example, "14.2.1\n" becomes
                // "14.2.1".
                return result.StandardOutput.TrimEnd(Environment.NewLine.ToCharArray());
            }
            catch (Exception e)
            {
                _logger.LogError("Error GetOSVersion(): {exception}", e);
            }
            // Returned whenever sw_vers fails, so callers always get a dotted version string.
            return "0.0.0";
        }

        public string GetExecutingAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public string GetFileVersion()
        {
            return this.GetAttribute<AssemblyFileVersionAttribute>(attribute => attribute.Version);
        }

        public string GetFormattedVersionInfo()
        {
            return JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                {"AssemblyTitle", this.GetAttribute<AssemblyTitleAttribute>(attribute => attribute.Title)},
                {"Configuration", this.GetAttribute<AssemblyConfigurationAttribute>(attribute => attribute.Configuration)},
                {"AssemblyVersion", GetExecutingAssemblyVersion()},
                {"FileVersion", GetFileVersion()},
                {"InformationalVersion", this.GetAttribute<AssemblyInformationalVersionAttribute>(attribute => attribute.InformationalVersion)}
            }, Formatting.Indented);
        }

        /// <summary>
        /// Looks up a single attribute of type T on the executing assembly and passes it to the
        /// callback, which picks out the string to return.
        /// </summary>
        private string GetAttribute<T>(Func<T, string> getValueCallback) where T : Attribute
        {
            var attribute = (T?)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T));
            return getValueCallback.Invoke(attribute);
        }
    }
}
