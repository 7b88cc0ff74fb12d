namespace APICommon.TrackDatasourceConfig
{
    /// <summary>
    /// The lower-case names are those of the configured stores, the Pascal-case ones those of the
    /// JSON stores; mp3 and Mp3 (wav and Wav) are different values.
    /// </summary>
    public enum ValidMusicFormat
    {
        any,
        mp3,
        m4a,
        wav,
        stems_mp3,
        stems_wav,
        Mp3,
        Wav,
        Aiff,
        Flac,
        MixingKey,
        MixingKeyLossless
    }

    /// <summary>
    /// How a store charges for the lossless format relative to the lossy price.
    /// </summary>
    public enum LosslessChargeType
    {
        not_available,
        not_manually_charged,
        added,
        @fixed,
        Multiplier
    }

    /// <summary>
    /// Where a store's price currency comes from.
    /// </summary>
    public enum CurrencyDefinitionTypes
    {
        fixedCurrencyCode,
        userDefinedCurrencyCode,
        useGeoLocationToDetect,
        CurrencyCodeFromSite
    }
}
