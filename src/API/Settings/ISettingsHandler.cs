/*
 * Produces generator settings from defaults, a binary blob or a command-line string, and creates
 * forms starting from current settings.
 */
namespace Worldhalla.API.Settings {
    public interface ISettingsHandler {
        ISettings DefaultSettings { get; }
        ISettings BuildSettingsFromBinaryBlob(byte[] data);
        ISettings BuildSettingsFromCommandLine(string settings);

        string CommandLineUsage { get; }

        ISettingsForm CreateForm(ISettings current);
    }
}
