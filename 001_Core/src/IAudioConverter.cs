namespace Core
{
    /// <summary>
    /// Converts audio files; the host program implements it and hands it to ApplicationLogic.
    /// </summary>
    public interface IAudioConverter
    {
        /// <summary>
        /// Writes the WAV file as an AIFF file at aiffFilepath; throws when it fails.
        /// </summary>
        void ConvertWavToAiff(string wavFilepath, string aiffFilepath);
    }
}
