/*
 * Enumerates the options for reworking an existing invoice.
 */
namespace ERechnung.App.Fenster;

public enum NeuBearbeitenWahl
{
    /// <summary>
    /// Keine is zero, so it is the enum's default value.
    /// </summary>
    Keine,
    Korrigieren,
    Stornieren,
    AlsVorlage
}
