/*
 * Messages to the user and the display texts of codes. Meldung shows through a delegate that the
 * App points at a message box at start, so view models never touch a window themselves.
 */
using ERechnung.Core.Berechnung;
using ERechnung.Core.Model;

namespace ERechnung.App.Infrastruktur;

public static class Meldung
{
    /// <summary>Zeigt einen Text (als Frage mit Ja/Nein, wenn das zweite Argument true ist) und gibt
    /// bei einer Frage true für Ja zurück.</summary>
    public static Func<string, bool, bool> Zeigen { get; set; } = (_, _) => false;

    public static void Info(string text) => Zeigen(text, false);

    public static bool Frage(string text) => Zeigen(text, true);

    /// <summary>Führt die Aktion aus; true bei Erfolg, sonst wird die Meldung der Ausnahme gezeigt.</summary>
    public static async Task<bool> SicherAsync(Func<Task> aktion)
    {
        try
        {
            await aktion();
            return true;
        }
        catch (Exception e)
        {
            Info(e.Message);
            return false;
        }
    }
}

/// <summary>Anzeigetexte.</summary>
public static class Anzeige
{
    public static string Text(Belegart art) => art.ToString();

    public static string Text(Schwere schwere) => schwere.ToString();

    /// <summary>Die Mengeneinheiten: UN/ECE-Code und Name.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Einheiten { get; } =
    [
        new("H87", "Stück"), new("HUR", "Stunde"), new("DAY", "Tag"), new("KGM", "Kilogramm"),
        new("MTR", "Meter"), new("LTR", "Liter"), new("LS", "pauschal")
    ];
}
