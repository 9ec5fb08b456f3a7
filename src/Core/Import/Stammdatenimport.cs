/*
 * CSV export of customers and articles (semicolon separated, German number format, quoted where
 * needed), and the import that reads the same columns back into new records.
 */
using System.Globalization;
using System.Text;
using ERechnung.Core.Model;

namespace ERechnung.Core.Import;

/// <summary>Welche Stammdaten eine CSV-Datei enthält.</summary>
public enum Importziel { Kunden, Artikel }

public static class Stammdatenimport
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    private static readonly string[] KundenSpalten = ["Kundennummer", "Name", "Straße", "PLZ", "Ort", "Land", "E-Mail", "Debitorennummer"];
    private static readonly string[] ArtikelSpalten = ["Artikelnummer", "Bezeichnung", "Gruppe", "Einheit", "Preis", "Steuersatz"];

    public static string KundenExport(IEnumerable<Kunde> kunden) => Csv(KundenSpalten,
        kunden.Select(k => new[] { k.Kundennummer, k.Anzeigename, k.Strasse, k.Plz, k.Ort, k.Land, k.Email, k.Debitorennummer }));

    /// <summary>Artikel mit der Bezeichnung ihres Steuersatzes aus <paramref name="saetze"/>.</summary>
    public static string ArtikelExport(IEnumerable<Artikel> artikel, IEnumerable<Steuersatz> saetze) => Csv(ArtikelSpalten,
        artikel.Select(a => new[] { a.Artikelnummer, a.Bezeichnung, a.Gruppe, a.Einheit, a.Preis.ToString(De),
            saetze.FirstOrDefault(s => s.Id == a.SteuersatzId)?.Bezeichnung ?? "" }));

    /// <summary>Liest eine exportierte Datei als neue Stammsätze; der Steuersatz eines Artikels wird
    /// über seine Bezeichnung gefunden.</summary>
    public static IReadOnlyList<Stammsatz> Importieren(Importziel ziel, string csv, IReadOnlyList<Steuersatz> saetze)
    {
        var spalten = ziel == Importziel.Kunden ? KundenSpalten : ArtikelSpalten;
        var zeilen = Zeilen(csv).Skip(1).Select((z, i) => z.Count >= spalten.Length ? z
            : throw new FormatException($"Zeile {i + 2}: {spalten.Length} Spalten erwartet ({string.Join(";", spalten)})."));
        return ziel == Importziel.Kunden
            ? zeilen.Select(z => new Kunde { Kundennummer = z[0], Anzeigename = z[1], Strasse = z[2], Plz = z[3],
                Ort = z[4], Land = z[5], Email = z[6], Debitorennummer = z[7] }).ToList<Stammsatz>()
            : zeilen.Select(z => new Artikel { Artikelnummer = z[0], Bezeichnung = z[1], Gruppe = z[2], Einheit = z[3],
                Preis = decimal.Parse(z[4], De), SteuersatzId = saetze.FirstOrDefault(s => s.Bezeichnung == z[5])?.Id })
                .ToList<Stammsatz>();
    }

    private static string Csv(string[] kopf, IEnumerable<string[]> zeilen) =>
        string.Concat(zeilen.Prepend(kopf).Select(z => string.Join(";", z.Select(Feld)) + "\r\n"));

    private static string Feld(string s) =>
        s.IndexOfAny([';', '"', '\r', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>Zerlegt CSV in Zeilen und Felder; Anführungszeichen schützen Trenner und Zeilenumbrüche.</summary>
    private static List<List<string>> Zeilen(string csv)
    {
        var zeilen = new List<List<string>>();
        var zeile = new List<string>();
        var feld = new StringBuilder();
        var zitat = false;
        for (var i = 0; i < csv.Length; i++)
        {
            var c = csv[i];
            if (zitat)
            {
                // A doubled quote inside a quoted field stands for one quote.
                if (c != '"') feld.Append(c);
                else if (i + 1 < csv.Length && csv[i + 1] == '"') feld.Append(csv[++i]);
                else zitat = false;
            }
            else if (c == '"') zitat = true;
            else if (c is ';' or '\n')
            {
                zeile.Add(feld.ToString());
                feld.Clear();
                if (c == '\n') { zeilen.Add(zeile); zeile = []; }
            }
            else if (c != '\r') feld.Append(c);
        }
        if (feld.Length > 0 || zeile.Count > 0) { zeile.Add(feld.ToString()); zeilen.Add(zeile); }
        return zeilen;
    }
}
