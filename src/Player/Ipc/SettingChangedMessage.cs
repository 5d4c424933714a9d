namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Notifies that a setting has been changed in the application.
    /// </summary>
    public sealed class SettingChangedMessage : Selbevio.Ipc.Message
    {
        public override int Type {
            get { return (int)MessageType.SettingChanged; }
        }

        /// <summary>
        /// Gets or sets the name of the setting that has been changed.
        /// </summary>
        public string SettingName {
            // Only the setting's name is carried, under "SettingName", not its new value.
            get { return GetJsonData<string> ("SettingName"); }
            set { SetJsonData ("SettingName", value); }
        }
    }
}
