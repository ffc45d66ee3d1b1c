using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using EvteTo.Deem.Common.Options;
using EvteTo.Deem.Common.OsQuery;

namespace EvteTo.Deem.Common
{
	[ExcludeFromCodeCoverage]
	public class MixedModeController : IMixedModeController
	{
		// OS_SPECIFIC Mac ONLY
		private readonly string dbName = "logs.db";
		private readonly MixedModeOptions mixedModeOptions;
		private readonly DataStoreOptions dataStoreOptions;
		private readonly IDeemConfigProvider deemConfigProvider;
		private readonly ILogger<MixedModeController> logger;
		private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

		public MixedModeController(
			IOptions<MixedModeOptions> mixedModeOptions,
			IOptions<DataStoreOptions> dataStoreOptions,
			IDeemConfigProvider deemConfigProvider,
			ILogger<MixedModeController> logger)
		{
			this.mixedModeOptions = mixedModeOptions.Value;
			this.dataStoreOptions = dataStoreOptions.Value;
			this.deemConfigProvider = deemConfigProvider;
			this.logger = logger;

			// The telemetry file is rewritten on every Deem status change. CancellationToken.None
			// means this write is never cancelled.
			this.deemConfigProvider.DeemStatusChanged += async (sender, enabled) =>
			{
				await this.WriteConfigAsync(CancellationToken.None);
			};
		}

		/// <summary>
		/// Writes one at a time, each reading the Deem state when its turn comes, so that a status
		/// change during the agent's start write is not overwritten with the state before it.
		/// </summary>
		public async Task WriteConfigAsync(CancellationToken cancellationToken)
		{
			await this.writeLock.WaitAsync(cancellationToken);
			try
			{
				await this.WriteConfigFileAsync();
			}
			finally
			{
				this.writeLock.Release();
			}
		}

		/// <summary>
		/// Writes the telemetry settings file. Enabled is true only when both mixed mode and Deem
		/// are enabled.
		/// </summary>
		private async Task WriteConfigFileAsync()
		{
			DeemTlmConfig deemTlmConfig = new DeemTlmConfig();

			// It's always safe to have Deem enabled and remove Mixed mode.
			// Don't worry about checking LicenseState at installation time,
			// because it's probably too early at this point.  There will be
			// a callback if we upgrade to Intelligent.
			deemTlmConfig.Enabled = this.mixedModeOptions.MixedModeEnabled &&
				this.deemConfigProvider.DeemEnabled;
			deemTlmConfig.DatabasePath = Path.Join(
				this.dataStoreOptions.Path,
				this.dbName
			);

			// Write mixed mode config file
			var filePath = this.mixedModeOptions.DeemTlmConfPath;
			this.logger.LogInformation("Write deem tlm conf: {filePath}", filePath);
			try
			{
				var directory = Path.GetDirectoryName(filePath);
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}

				// OpenOrCreate keeps existing bytes, so the SetLength(0) below is what clears
				// them.
				using (FileStream fs = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
				{
					// overwrite the entire file when updating settings
					using (StreamWriter sw = new StreamWriter(fs))
					{
						// Truncating first stops a shorter JSON from leaving trailing bytes of the
						// previous content in the file.
						fs.SetLength(0);
						await sw.WriteAsync(JsonConvert.SerializeObject(deemTlmConfig));
					}
				}

			}
			catch (System.Exception e)
			{
				// Errors are logged with their details and not rethrown, so callers cannot tell
				// that the write failed.
				this.logger.LogError(e, "Error writing deem tlm conf file {filePath}.", filePath);
			}
		}
	}
}
