namespace CylaLia.ProcessForce.WeightScaleBase
{
    /// <summary>
    /// Enumerator informujący o zasiegu.
    /// </summary>
    public enum SettingScope
    {
        /// <summary>
        /// Ustawienei na poziomie użytkownika.
        /// </summary>
        User,
        /// <summary>
        /// Ustawienia na poziomie komputera lub serwera.
        /// </summary>
        Machine

    }
}
