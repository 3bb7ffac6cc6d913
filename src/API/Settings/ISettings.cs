namespace Worldhalla.API.Settings {
    public interface ISettings {
        /// <summary>
        /// The bytes returned here are the data that BuildSettingsFromBinaryBlob reads back.
        /// </summary>
        byte[] SaveToBinaryBlob();

        /// One line naming what is set, for the world list.
        string Summary();
    }
}
