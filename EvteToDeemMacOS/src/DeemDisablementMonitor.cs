using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvteTo.Deem.Common;
using EvteTo.Deem.Common.Options;

namespace EvteTo.Deem.MacOS;

/// <summary>
/// Watches the installation and the local property lists: the agent is disabled while either of
/// them holds the boolean key DeemDisabled set to true. A missing file or key disables nothing.
/// </summary>
public class DeemDisablementMonitor : IDeemDisablementMonitor, IDisposable
{
    private const string DisabledKey = "DeemDisabled";
    private readonly DeemDisablementOptions _options;
    private readonly ILogger<DeemDisablementMonitor> _logger;
    private readonly Timer _timer;
    private readonly object _lockObject = new();
    private bool _disabled;

    public DeemDisablementMonitor(IOptions<DeemDisablementOptions> options, ILogger<DeemDisablementMonitor> logger)
    {
        _options = options.Value;
        _logger = logger;
        _disabled = ReadDisabled();
        var period = TimeSpan.FromSeconds(_options.MonitorFrequencyInSeconds);
        _timer = new Timer(_ => CheckForChanges(), null, period, period);
    }

    public event EventHandler<bool>? DisablementStateChanged;

    public bool Disabled
    {
        get
        {
            lock (_lockObject)
            {
                return _disabled;
            }
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
    }

    /// <summary>
    /// Raises DisablementStateChanged only when the value read differs from the last one.
    /// </summary>
    private void CheckForChanges()
    {
        var disabled = ReadDisabled();
        lock (_lockObject)
        {
            if (disabled == _disabled)
            {
                return;
            }

            _disabled = disabled;
        }

        _logger.LogWarning("Deem disabled by installation plist: {disabled}", disabled);
        DisablementStateChanged?.Invoke(this, disabled);
    }

    private bool ReadDisabled()
    {
        return IsDisabledBy(_options.InstallConfigPath) || IsDisabledBy(_options.LocalConfigPath);
    }

    private bool IsDisabledBy(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            // In a plist dictionary each key element is followed by its value element.
            return XDocument.Load(path).Descendants("key").Any(key =>
                key.Value == DisabledKey && key.ElementsAfterSelf().FirstOrDefault()?.Name == "true");
        }
        catch (Exception e)
        {
            _logger.LogError("Error reading plist {path}: {error}", path, e.Message);
            return false;
        }
    }
}
