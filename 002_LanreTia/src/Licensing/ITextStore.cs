namespace LanreTia.Licensing
{
    /// <summary>
    /// Abstraction over readable/writable text storage so the licensing core stays
    /// host-agnostic.
    /// </summary>
    public interface ITextStore
    {
        /// <summary>Return the current persisted text, or empty string if unset.</summary>
        string Read();

        /// <summary>Persist the supplied text. Return false if the host rejected the write.</summary>
        bool Write(string text);
    }
}
