namespace Worldhalla.Plugin.Core
{
    /// Why an installed world cannot be judged compatible.
    public enum Incompatibility
    {
        /// <summary>
        /// The generator that wrote the world is not installed.
        /// </summary>
        GeneratorMissing,
        /// <summary>
        /// Worldhalla's own saved settings could not be read.
        /// </summary>
        WorldhallaSettingsUnreadable,
        /// <summary>
        /// The generator's own settings blob could not be read.
        /// </summary>
        GeneratorSettingsUnreadable,
    }
}
