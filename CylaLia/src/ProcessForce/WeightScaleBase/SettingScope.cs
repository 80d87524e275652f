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
        Machine,
        /// <summary>
        /// Ustawienie wspólne dla wszystkich.
        /// </summary>
        Global,
        /// <summary>
        /// Ustawienie systemowe urządzenia.
        /// </summary>
        System,
        /// <summary>
        /// Ustawienie klienta.
        /// </summary>
        Client,
        /// <summary>
        /// Ustawienie pojedynczej wagi.
        /// </summary>
        WeightScale
    }
}
