/*
 * Turns the hand-registered ESC/POS printer entries into network printer records, one per entry
 * whose host is not blank, each named by the entry's key and addressed by a raw-socket URI built
 * from its host and port.
 */
namespace PeltaZa.LPS.Core.Printing
{
    /// <summary>
    /// The printers registered by hand in the ESC/POS settings, reported as network printers
    /// reached over raw TCP.
    /// </summary>
    public sealed class ConfiguredPrinterProvider : IPrinterProvider
    {
        private readonly EscPosSettings _settings;

        public ConfiguredPrinterProvider(EscPosSettings settings)
        {
            _settings = settings;
        }

        public string Name => "configured";

        public PrinterSource Source => PrinterSource.Network;

        public bool IsSupported => true;

        public Task<IReadOnlyList<PrinterInfo>> GetPrintersAsync(CancellationToken ct)
            => Task.FromResult<IReadOnlyList<PrinterInfo>>(_settings.Printers
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Value.Host))
                .Select(entry => new PrinterInfo
                {
                    Name = entry.Key,
                    DisplayName = entry.Key,
                    Source = PrinterSource.Network,
                    Uri = $"socket://{entry.Value.Host}:{entry.Value.Port}",
                    Status = "unknown",
                })
                .ToList());
    }
}
